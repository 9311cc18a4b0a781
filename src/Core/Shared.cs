using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;

namespace ElbeVio.Portal.Core;

/// <summary>The browser's own pages, the scripts it injects into every page and the lists behind them.</summary>
public static class Shared
{
    public const string HomeUrl = "https://duckduckgo.com/";

    /// <summary>The one list of tracking parameters: link cleaning in C# and in the page, and the report.</summary>
    public static readonly HashSet<string> TrackingParams = new(StringComparer.OrdinalIgnoreCase)
    {
        "utm_source", "utm_medium", "utm_campaign", "utm_term", "utm_content", "utm_id",
        "fbclid", "gclid", "gclsrc", "dclid", "msclkid", "mc_eid", "mc_cid", "yclid", "igshid",
        "twclid", "ttclid", "_hsenc", "_hsmi", "mkt_tok", "oly_enc_id", "oly_anon_id", "vero_id",
    };

    /// <summary>Key the monitor script reports, to { name, detail } in the report.</summary>
    public static readonly Dictionary<string, string[]> FingerprintLabels = new()
    {
        ["canvas"] = new[] { "Canvas", "Read back a drawn image to tell your device apart" },
        ["webgl"] = new[] { "WebGL", "Asked for your graphics card and driver details" },
        ["audio"] = new[] { "Audio", "Measured how your device processes sound" },
        ["fonts"] = new[] { "Fonts", "Checked which fonts are installed" },
    };

    public const string GpcJs =
        "Object.defineProperty(Navigator.prototype,'globalPrivacyControl',{get:()=>true,configurable:true});";

    // Subframes have no window.chrome.webview, so the scripts post only where it exists.
    private const string PostJs = "const post=m=>{if(window.chrome&&window.chrome.webview)window.chrome.webview.postMessage(m);};";

    /// <summary>Removes tracking parameters from links when the page has loaded and when one is clicked.</summary>
    public static readonly string CleanLinksJs = "(()=>{" + PostJs
        + "const P=new Set(" + JsonSerializer.Serialize(TrackingParams) + ".map(p=>p.toLowerCase()));"
        + "const clean=a=>{try{const u=new URL(a.href);let hit=false;"
        + "for(const k of new Set(u.searchParams.keys()))if(P.has(k.toLowerCase())){u.searchParams.delete(k);hit=true;post({t:'param',k});}"
        + "if(hit)a.href=u.href;}catch(e){}};"
        + "const all=()=>document.querySelectorAll('a[href]').forEach(clean);"
        + "if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',all);else all();"
        + "document.addEventListener('click',e=>{const a=e.target.closest&&e.target.closest('a[href]');if(a)clean(a);},true);})();";

    /// <summary>Reports the first use of each fingerprinting call on a page, and swallows beacons.</summary>
    public const string TrackMonitorJs = "(()=>{" + PostJs
        + "const seen=new Set();const fp=k=>{if(!seen.has(k)){seen.add(k);post({t:'fp',k});}};"
        + "const wrap=(proto,name,k)=>{if(!proto||!proto[name])return;const f=proto[name];proto[name]=function(){fp(k);return f.apply(this,arguments);};};"
        + "wrap(HTMLCanvasElement.prototype,'toDataURL','canvas');"
        + "wrap(window.CanvasRenderingContext2D&&CanvasRenderingContext2D.prototype,'getImageData','canvas');"
        + "wrap(window.WebGLRenderingContext&&WebGLRenderingContext.prototype,'getParameter','webgl');"
        + "wrap(window.WebGL2RenderingContext&&WebGL2RenderingContext.prototype,'getParameter','webgl');"
        + "for(const n of ['AudioContext','OfflineAudioContext'])if(window[n])"
        + "window[n]=new Proxy(window[n],{construct(t,a,nt){fp('audio');return Reflect.construct(t,a,nt);}});"
        + "wrap(window.FontFaceSet&&FontFaceSet.prototype,'check','fonts');"
        + "navigator.sendBeacon=function(){post({t:'beacon'});return true;};})();";

    /// <summary>Fragment that marks the warning page's "continue over HTTP" link.</summary>
    public const string HttpFallbackTag = "elbevio-allow-http";

    // Keyed on data-theme alone, so Tab.ApplyTheme retints a page by changing that attribute.
    private const string Css = "<style>"
        + "html{--bg:#f6f7f9;--fg:#1c1e21;--dim:#5f6368;--field:#fff;--accent:#1a66d2}"
        + "html[data-theme=dark]{--bg:#1c1d21;--fg:#e8eaed;--dim:#9aa0a6;--field:#2b2d33;--accent:#7cacf8}"
        + "html[data-theme=grey]{--bg:#3b3e44;--fg:#f1f1f1;--dim:#c2c4c8;--field:#4a4e55;--accent:#9cc0ff}"
        + "body{margin:0;min-height:100vh;display:flex;flex-direction:column;align-items:center;justify-content:center;"
        + "background:var(--bg);color:var(--fg);font-family:'Segoe UI',sans-serif}"
        + "input,button{font:inherit;padding:10px 14px;border-radius:8px;border:1px solid var(--dim);background:var(--field);color:var(--fg)}"
        + "input{width:480px;max-width:80vw}a{color:var(--accent)}p{color:var(--dim);max-width:560px;text-align:center}</style>";

    private static string Page(string title, string theme, string body) =>
        $"<!DOCTYPE html><html data-theme=\"{WebUtility.HtmlEncode(theme)}\"><head><meta charset=\"utf-8\"><title>{title}</title>{Css}</head><body>{body}</body></html>";

    /// <summary>The new-tab page: the app's name and a search box.</summary>
    public static string StartPage(string theme) => Page("New Tab", theme,
        $"<h1>ElbeVio Portal</h1><form action=\"{HomeUrl}\" method=\"get\">"
        + "<input name=\"q\" placeholder=\"Search with DuckDuckGo\" autofocus></form>");

    /// <summary>The HTTPS-only warning for a host that has no secure connection.</summary>
    public static string WarnPage(string host, string httpUrl, string theme) => Page("Not secure", theme,
        $"<h1>{WebUtility.HtmlEncode(host)} offers no secure connection</h1>"
        + "<p>The site could not be reached over HTTPS. Over HTTP, others on the network can see and change what you send and receive.</p>"
        + "<p><button onclick=\"history.back()\">Go back</button></p>"
        + $"<a href=\"{WebUtility.HtmlEncode(httpUrl + "#" + HttpFallbackTag)}\">Continue to the HTTP site</a>");
}
