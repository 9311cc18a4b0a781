using System.Collections.Generic;
using System.Linq;

namespace ElbeVio.Portal.Core;

/// <summary>What one page did: a tab starts a new report at each navigation.</summary>
public sealed class TrackingReport
{
    /// <summary>Per vendor: its category and how many of its requests were blocked.</summary>
    public Dictionary<string, (string Category, int Hits)> Blocked { get; } = new();
    public int BlockedCount => Blocked.Values.Sum(b => b.Hits);

    public HashSet<string> Fingerprinting { get; } = new();
    public HashSet<string> Params { get; } = new();
    public int Beacons { get; set; }
    public List<(string Permission, string Verdict)> Permissions { get; } = new();
    /// <summary>Per base domain: how often it was contacted.</summary>
    public Dictionary<string, int> ThirdParty { get; } = new();

    public void AddBlocked(string category, string vendor) =>
        Blocked[vendor] = (category, Blocked.GetValueOrDefault(vendor).Hits + 1);

    public void AddThirdParty(string domain) => ThirdParty[domain] = ThirdParty.GetValueOrDefault(domain) + 1;
}
