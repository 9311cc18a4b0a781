using ElbeVio.Portal.Core;
using Xunit;

namespace ElbeVio.Portal.Tests;

public class SharedTests
{
    [Fact]
    public void WarnPageLinksToHttpWithTheTagAndEncodesMarkup()
    {
        string page = Shared.WarnPage("<b>evil</b>.example", "http://evil.example/?a=\"><script>", "dark");
        Assert.Contains("href=\"http://evil.example/?a=&quot;&gt;&lt;script&gt;#" + Shared.HttpFallbackTag + "\"", page);
        Assert.Contains("&lt;b&gt;evil&lt;/b&gt;.example", page);
        Assert.DoesNotContain("<script>", page);
        Assert.DoesNotContain("<b>", page);
        Assert.Contains("data-theme=\"dark\"", page);
    }
}
