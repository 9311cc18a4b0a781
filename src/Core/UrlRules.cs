using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ElbeVio.Portal.Core;

/// <summary>Address and search rules, tracker and third-party tests, link cleaning and the HTTPS upgrade.</summary>
public static class UrlRules
{
    // Schemes the browser opens as typed; everything else is an address or a search.
    private static readonly string[] Schemes = { "http://", "https://", "file:", "about:", "data:" };

    // Second-level labels under a country code that are not registrable on their own (bbc.co.uk).
    private static readonly HashSet<string> CountrySecondLevel = new() { "co", "com", "net", "org", "gov", "edu", "ac" };

    // Well-known tracker domains; a subdomain of one is a tracker too.
    private static readonly Dictionary<string, (string Category, string Vendor)> Trackers = new()
    {
        ["doubleclick.net"] = ("Advertising", "Google Ads"),
        ["googlesyndication.com"] = ("Advertising", "Google Ads"),
        ["googleadservices.com"] = ("Advertising", "Google Ads"),
        ["google-analytics.com"] = ("Analytics", "Google Analytics"),
        ["googletagmanager.com"] = ("Analytics", "Google Analytics"),
        ["connect.facebook.net"] = ("Social", "Facebook"),
        ["ads-twitter.com"] = ("Social", "X (Twitter)"),
        ["bat.bing.com"] = ("Advertising", "Microsoft Advertising"),
        ["clarity.ms"] = ("Session recording", "Microsoft Clarity"),
        ["criteo.com"] = ("Advertising", "Criteo"),
        ["criteo.net"] = ("Advertising", "Criteo"),
        ["taboola.com"] = ("Advertising", "Taboola"),
        ["outbrain.com"] = ("Advertising", "Outbrain"),
        ["amazon-adsystem.com"] = ("Advertising", "Amazon Ads"),
        ["adnxs.com"] = ("Advertising", "Xandr"),
        ["hotjar.com"] = ("Session recording", "Hotjar"),
        ["fullstory.com"] = ("Session recording", "FullStory"),
        ["scorecardresearch.com"] = ("Analytics", "Comscore"),
        ["quantserve.com"] = ("Analytics", "Quantcast"),
        ["chartbeat.com"] = ("Analytics", "Chartbeat"),
        ["mixpanel.com"] = ("Analytics", "Mixpanel"),
    };

    /// <summary>What the address box opens for the typed text: a URL, an address, or a search.</summary>
    public static string ToUri(string text)
    {
        if (Schemes.Any(s => text.StartsWith(s, StringComparison.OrdinalIgnoreCase))) return text;
        string host = text.Split('/', ':', '?')[0];
        if (!text.Any(char.IsWhiteSpace) && (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host.Contains('.')))
            return "http://" + text; // the navigation upgrades it to https
        return Shared.HomeUrl + "?q=" + Uri.EscapeDataString(text);
    }

    /// <summary>The lower-case host of an absolute URL; "" for about:, data: or no URL at all.</summary>
    public static string Host(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant() : "";

    /// <summary>The registrable domain: news.bbc.co.uk gives bbc.co.uk, a.b.example.com gives example.com.</summary>
    public static string BaseDomain(string host)
    {
        var labels = host.Split('.');
        if (labels.Length <= 2 || IPAddress.TryParse(host, out _)) return host;
        int take = labels[^1].Length == 2 && CountrySecondLevel.Contains(labels[^2]) ? 3 : 2;
        return string.Join('.', labels[^take..]);
    }

    public static bool IsThirdParty(string url, string page) => BaseDomain(Host(url)) != BaseDomain(Host(page));

    /// <summary>The category and vendor of a known tracker's URL; null for any other.</summary>
    public static (string Category, string Vendor)? TrackerCategory(string url)
    {
        // Tries the host, then each parent domain: ads.g.doubleclick.net, g.doubleclick.net, ...
        for (string host = Host(url); host.Length > 0; host = host.Contains('.') ? host[(host.IndexOf('.') + 1)..] : "")
            if (Trackers.TryGetValue(host, out var tracker)) return tracker;
        return null;
    }

    /// <summary>The URL without its tracking parameters. Gives back the very same string when there
    /// are none, which is what ends Tab's re-navigation.</summary>
    public static string StripTracking(string url)
    {
        int hash = url.IndexOf('#');
        int query = url.IndexOf('?');
        // A '?' inside the fragment starts no query.
        if (query < 0 || (hash >= 0 && hash < query)) return url;
        int end = hash < 0 ? url.Length : hash;
        var parts = url[(query + 1)..end].Split('&');
        var kept = parts.Where(p => !Shared.TrackingParams.Contains(p.Split('=')[0])).ToArray();
        if (kept.Length == parts.Length) return url;
        return url[..query] + (kept.Length > 0 ? "?" + string.Join('&', kept) : "") + url[end..];
    }

    /// <summary>The https form of a plain http URL whose host is not exempted; null otherwise.</summary>
    public static string HttpsUpgrade(string url, ISet<string> allowed) =>
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !allowed.Contains(Host(url))
            ? "https://" + url["http://".Length..]
            : null;
}
