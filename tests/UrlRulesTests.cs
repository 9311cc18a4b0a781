using System;
using System.Collections.Generic;
using ElbeVio.Portal.Core;
using Xunit;

namespace ElbeVio.Portal.Tests;

public class UrlRulesTests
{
    [Fact]
    public void ToUriKeepsUrlsOpensAddressesAndSearchesTheRest()
    {
        Assert.Equal("https://example.org/a b", UrlRules.ToUri("https://example.org/a b"));
        Assert.Equal("http://example.com/path?q=1", UrlRules.ToUri("example.com/path?q=1"));
        Assert.Equal("http://localhost:8080", UrlRules.ToUri("localhost:8080"));
        Assert.Equal("https://duckduckgo.com/?q=what%20is%20example.com", UrlRules.ToUri("what is example.com"));
        Assert.Equal("https://duckduckgo.com/?q=weather", UrlRules.ToUri("weather"));
    }

    [Fact]
    public void HostIsLowerCaseAndEmptyWithoutOne()
    {
        Assert.Equal("www.example.com", UrlRules.Host("https://WWW.Example.com/A"));
        Assert.Equal("", UrlRules.Host("about:blank"));
        Assert.Equal("", UrlRules.Host("not a url"));
    }

    [Fact]
    public void BaseDomainTakesTheRegistrableDomain()
    {
        Assert.Equal("example.com", UrlRules.BaseDomain("a.b.example.com"));
        Assert.Equal("bbc.co.uk", UrlRules.BaseDomain("news.bbc.co.uk"));
        Assert.Equal("example.de", UrlRules.BaseDomain("www.example.de"));
        Assert.Equal("127.0.0.1", UrlRules.BaseDomain("127.0.0.1"));
        Assert.Equal("localhost", UrlRules.BaseDomain("localhost"));
    }

    [Fact]
    public void TrackersMatchTheirDomainAndSubdomainsOnly()
    {
        Assert.Equal(("Advertising", "Google Ads"), UrlRules.TrackerCategory("https://stats.g.doubleclick.net/collect"));
        Assert.Equal(("Session recording", "Hotjar"), UrlRules.TrackerCategory("https://hotjar.com/"));
        Assert.Null(UrlRules.TrackerCategory("https://notdoubleclick.net/"));
        Assert.Null(UrlRules.TrackerCategory("https://example.com/"));
    }

    [Fact]
    public void ThirdPartyComparesBaseDomains()
    {
        Assert.False(UrlRules.IsThirdParty("https://cdn.example.com/app.js", "https://www.example.com/"));
        Assert.True(UrlRules.IsThirdParty("https://www.google-analytics.com/a.js", "https://www.example.com/"));
    }

    [Fact]
    public void StripTrackingRemovesOnlyTrackingParameters()
    {
        Assert.Equal("https://shop.example/p?id=5&b=2#top",
            UrlRules.StripTracking("https://shop.example/p?utm_source=news&id=5&FBCLID=x&b=2#top"));
        Assert.Equal("https://shop.example/p", UrlRules.StripTracking("https://shop.example/p?gclid=1"));
        string clean = "https://shop.example/p?id=5#utm_source=x";
        Assert.Same(clean, UrlRules.StripTracking(clean));
    }

    [Fact]
    public void HttpsUpgradeSkipsExemptedHostsAndHttps()
    {
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "old.example" };
        Assert.Equal("https://site.example/a", UrlRules.HttpsUpgrade("http://site.example/a", allowed));
        Assert.Null(UrlRules.HttpsUpgrade("http://OLD.example/", allowed));
        Assert.Null(UrlRules.HttpsUpgrade("https://site.example/", allowed));
    }
}
