using ElbeVio.Portal.Core;
using Xunit;

namespace ElbeVio.Portal.Tests;

public class TrackingReportTests
{
    [Fact]
    public void BlockedHitsAddUpPerVendorAndInAll()
    {
        var report = new TrackingReport();
        report.AddBlocked("Advertising", "Criteo");
        report.AddBlocked("Advertising", "Criteo");
        report.AddBlocked("Session recording", "Hotjar");
        Assert.Equal(("Advertising", 2), report.Blocked["Criteo"]);
        Assert.Equal(1, report.Blocked["Hotjar"].Hits);
        Assert.Equal(3, report.BlockedCount);
    }

    [Fact]
    public void ThirdPartiesAreCountedPerDomain()
    {
        var report = new TrackingReport();
        report.AddThirdParty("cdn.example");
        report.AddThirdParty("cdn.example");
        report.AddThirdParty("fonts.example");
        Assert.Equal(2, report.ThirdParty["cdn.example"]);
        Assert.Equal(1, report.ThirdParty["fonts.example"]);
    }
}
