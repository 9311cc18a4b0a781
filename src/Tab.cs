/*
 * Builds one browser tab: a WebView2 view plus a clickable header with icon, title and close
 * button, both handed to MainWindow, which handles selecting and closing. Engine setup finishes
 * asynchronously in InitAsync, exposed as Ready, and Core stays null until then.
 * OnNavigationStarting cancels navigations and starts new ones to strip tracking parameters or
 * upgrade http to https, remembering upgraded hosts so OnNavigationCompleted can swap a failed
 * https load for a warning page; that page's proceed link comes back through OnNavigationStarting.
 * The request, permission and web-message handlers feed Report, which is replaced each time a
 * navigation is let through.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ElbeVio.Portal.Core;

namespace ElbeVio.Portal;

/// <summary>One browsing surface: hosts its own WebView2 control, plus its tab-header entry.</summary>
public sealed class Tab
{
    private readonly MainWindow _win;

    public readonly WebView2 View;
    /// <summary>
    /// Completes when InitAsync has wired up the engine; Core is usable only after that.
    /// </summary>
    public readonly Task Ready;

    /// <summary>Non-null while this tab is showing the HTTP warning page for that host: a "proceed"
    /// click reloads the plaintext URL, so it must be exempted from upgrade before it navigates.</summary>
    private string? _warnHost;
    /// <summary>
    /// The https URL that failed, shown in the omnibox while the warning page is up; set together
    /// with _warnHost.
    /// </summary>
    private string? _warnUri;

    /// <summary>Hosts upgraded to https in this tab — decides whether a failed https nav
    /// becomes the HTTP warning page.</summary>
    private readonly HashSet<string> _httpAttempts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// URL of the last navigation allowed to proceed, checked on completion to decide whether to
    /// show the warning page.
    /// </summary>
    private string _lastNavUri = "";

    public CoreWebView2? Core => View.CoreWebView2;
    /// <summary>
    /// Replaced by a fresh instance on each navigation that is let through, so handlers read the
    /// property each time instead of keeping a reference.
    /// </summary>
    public TrackingReport Report { get; private set; } = new();
    public string Title { get; private set; } = "New Tab";

    public readonly Border Header;
    private readonly TextBlock _headerTitle;
    private readonly Image _headerIcon;

    /// <summary>
    /// A non-null url is loaded once the engine is ready; with url null, popup false shows the
    /// start page and popup true leaves the view blank for the engine to adopt.
    /// </summary>
    public Tab(MainWindow win, string? url, bool privateMode, bool popup)
    {
        _win = win;
        View = new WebView2
        {
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = App.WebDataDir,
                IsInPrivateModeEnabled = privateMode,
            },
            Visibility = Visibility.Collapsed,   // only the active tab is visible
            // Transparent default background instead of flashing white.
            DefaultBackgroundColor = System.Drawing.Color.Transparent,
        };

        _headerIcon = new Image { Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0) };
        _headerTitle = new TextBlock
        {
            Text = Title, MaxWidth = 180, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center, FontSize = 13,
        };
        // A resource reference instead of a fixed brush, so the title colour follows later changes
        // to the "Fg" resource.
        _headerTitle.SetResourceReference(TextBlock.ForegroundProperty, "Fg");
        var closeBtn = new Button
        {
            Content = "\uE711", Style = (Style)Application.Current.Resources["BarButton"],
            FontSize = 10, Padding = new Thickness(5),
            Margin = new Thickness(8, 0, 0, 0), ToolTip = "Close tab (Ctrl+W)",
        };
        // Closing and selecting are delegated to MainWindow, which keeps the tab list.
        closeBtn.Click += (_, _) => _win.CloseTab(this);
        var headerPanel = new StackPanel { Orientation = Orientation.Horizontal };
        headerPanel.Children.Add(_headerIcon);
        headerPanel.Children.Add(_headerTitle);
        headerPanel.Children.Add(closeBtn);
        Header = new Border
        {
            Child = headerPanel,
            Padding = new Thickness(12, 5, 6, 5), Margin = new Thickness(0, 0, 4, 0),
            CornerRadius = new CornerRadius(9), Cursor = Cursors.Hand, Width = 230,
        };
        Header.MouseLeftButtonUp += (_, _) => _win.SelectTab(this);
        Header.MouseUp += (_, e) => { if (e.ChangedButton == MouseButton.Middle) _win.CloseTab(this); };

        // Started here without awaiting; callers wait on Ready.
        Ready = InitAsync(url, popup);
    }

    public void SetSelected(bool selected)
    {
        // The header background and the view's visibility switch together, so only the selected
        // tab's page shows.
        Header.SetResourceReference(Border.BackgroundProperty,
            selected ? "TabActiveBg" : "BarBg");
        View.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task InitAsync(string? url, bool popup)
    {
        // With a null environment the WPF control builds one from CreationProperties, so the data
        // folder and private mode set in the constructor apply here.
        await View.EnsureCoreWebView2Async(null);
        var c = View.CoreWebView2!;

        var s = c.Settings;
        // Password saving, autofill and reputation checks are turned off for every tab.
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsReputationCheckingRequired = false;
        s.IsStatusBarEnabled = true;
        s.AreDefaultScriptDialogsEnabled = true;

        // Engine-level tracker blocking as well as our own filter.
        c.Profile.PreferredTrackingPreventionLevel = CoreWebView2TrackingPreventionLevel.Strict;
        c.Profile.PreferredColorScheme = App.WebColorScheme;
        // Registered before any navigation below, so the scripts also run on the first document.
        await c.AddScriptToExecuteOnDocumentCreatedAsync(Shared.GpcJs);
        await c.AddScriptToExecuteOnDocumentCreatedAsync(
            "if(window===window.top){" + Shared.CleanLinksJs + "}"); // top frame only
        // Added only if reporting is on when the tab is created; later changes to the setting do
        // not add or remove it for existing tabs.
        if (App.Store.Settings.TrackingReport)
            await c.AddScriptToExecuteOnDocumentCreatedAsync(Shared.TrackMonitorJs);

        // Blocking runs through the request filter, which sees every resource request.
        c.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        c.WebResourceRequested += OnRequest;
        c.NavigationStarting += OnNavigationStarting;
        c.NavigationCompleted += OnNavigationCompleted;
        c.SourceChanged += (_, _) => _win.TabChanged(this);
        c.HistoryChanged += (_, _) => _win.TabChanged(this);
        c.DocumentTitleChanged += (_, _) =>
        {
            // An empty document title falls back to "New Tab".
            Title = string.IsNullOrEmpty(c.DocumentTitle) ? "New Tab" : c.DocumentTitle;
            _headerTitle.Text = Title;
            _win.TabChanged(this);
        };
        c.FaviconChanged += async (_, _) => await LoadFaviconAsync();
        c.NewWindowRequested += OnNewWindowRequested;
        c.WindowCloseRequested += (_, _) => _win.CloseTab(this);
        c.ContainsFullScreenElementChanged += (_, _) =>
            _win.SetFullscreen(c.ContainsFullScreenElement);
        c.PermissionRequested += OnPermissionRequested;
        c.DownloadStarting += OnDownloadStarting;
        c.WebMessageReceived += OnWebMessage;

        // A popup's view stays unnavigated: WebView2 takes only such a view as the NewWindow.
        if (url is not null) Navigate(url);
        else if (!popup) ShowStartPage();
    }

    /// <summary>
    /// Both entry points clear the warning state so DisplayUri and IsOwnPage stop reporting the
    /// warning page.
    /// </summary>
    public void ShowStartPage() { _warnHost = _warnUri = null; Core?.NavigateToString(Shared.StartPage(App.PageTheme)); }

    public void Navigate(string uri) { _warnHost = _warnUri = null; Core?.Navigate(uri); }

    /// <summary>What the omnibox shows: the warned-about URL, or nothing while our own
    /// about:/data: pages are in front.</summary>
    public string DisplayUri =>
        _warnUri ?? (Core?.Source is { } s && !s.StartsWith("about:") && !s.StartsWith("data:") ? s : "");

    /// <summary>
    /// True while warning state is set or the source starts with about:.
    /// </summary>
    public bool IsOwnPage => _warnUri is not null || (Core?.Source ?? "").StartsWith("about:");

    /// <summary>Retint this tab's own generated pages (start page, warnings) to the current
    /// color scheme by swapping the dataset attribute; every other page is never touched.</summary>
    public void ApplyTheme()
    {
        if (Core is null) return;
        // Engine-drawn parts: this sets what prefers-color-scheme evaluates to, for our pages and
        // every site loaded in this profile.
        Core.Profile.PreferredColorScheme = App.WebColorScheme;
        // Only own pages get the script; the theme is JSON-serialized so it lands as a quoted JS
        // string literal.
        if (IsOwnPage)
            _ = Core.ExecuteScriptAsync("document.documentElement.dataset.theme="
                + JsonSerializer.Serialize(App.PageTheme));
    }

    private void OnRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        string url = e.Request.Uri;
        // The case-insensitive "http" prefix also admits https; other schemes skip all filtering
        // and header changes.
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
        // This is the page's full source URL, not a bare host; it is passed to
        // UrlRules.IsThirdParty as is.
        string pageHost = Core?.Source ?? "";

        // Ping requests are blocked whether or not reporting is on, and the beacon counter rises
        // either way.
        if (e.ResourceContext == CoreWebView2WebResourceContext.Ping)
        {
            Block(e);
            Report.Beacons++;
            _win.ReportChanged(this);
            return;
        }
        // Top-level documents are never blocked here; subresources are blocked only when they
        // match a tracker category and are third party relative to the page.
        if (e.ResourceContext != CoreWebView2WebResourceContext.Document
            && UrlRules.TrackerCategory(url) is (var category, var vendor)
            && UrlRules.IsThirdParty(url, pageHost))
        {
            Block(e);
            if (App.Store.Settings.TrackingReport) { Report.AddBlocked(category, vendor); _win.ReportChanged(this); }
            return;
        }

        // Every http(s) request that is not blocked carries "Sec-GPC: 1".
        e.Request.Headers.SetHeader("Sec-GPC", "1");

        // Allowed third-party subresources are counted by base domain, only while reporting is on.
        if (App.Store.Settings.TrackingReport
            && e.ResourceContext != CoreWebView2WebResourceContext.Document
            && UrlRules.IsThirdParty(url, pageHost))
        {
            Report.AddThirdParty(UrlRules.BaseDomain(UrlRules.Host(url)));
            _win.ReportChanged(this);
        }
    }

    /// <summary>
    /// Setting Response answers the request with a made-up 403 and an empty body, so it never
    /// reaches the network.
    /// </summary>
    private void Block(CoreWebView2WebResourceRequestedEventArgs e) =>
        e.Response = Core!.Environment.CreateWebResourceResponse(null, 403, "Blocked by ElbeVio Portal", "");

    /// <summary>
    /// Order matters: the sentinel check runs first because the proceed URL is plain http and would
    /// otherwise be upgraded back to https.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        string url = e.Uri ?? "";

        // "Proceed to the HTTP page": our own sentinel marks the warning page's button — let that
        // one host through, then load it without the sentinel.
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && url.EndsWith("#" + Shared.HttpFallbackTag, StringComparison.Ordinal))
        {
            e.Cancel = true;
            var real = url[..^(Shared.HttpFallbackTag.Length + 1)];
            string host = UrlRules.Host(real);
            // A sentinel URL for any host other than the one warned about is cancelled and
            // dropped; the exemption goes in the app-wide App.HttpAllowed, so other tabs skip the
            // upgrade for that host too.
            if (host.Length > 0 && host == _warnHost) { App.HttpAllowed.Add(host); Navigate(real); }
            return;
        }

        // Cleaning comes before upgrading; the new navigation comes back through this handler, so
        // an http URL is cleaned on one pass and upgraded on the next.
        string cleaned = UrlRules.StripTracking(url);
        if (cleaned != url)
        {
            e.Cancel = true;
            Navigate(cleaned);
            return;
        }

        // Plain http is upgraded to https unless the host is exempted.
        string? upgraded = UrlRules.HttpsUpgrade(url, App.HttpAllowed);
        if (upgraded is not null)
        {
            e.Cancel = true;
            // Records the host so a failed https attempt can be told apart from an ordinary https
            // error.
            _httpAttempts.Add(UrlRules.Host(url));
            Navigate(upgraded);
            return;
        }

        if (!url.StartsWith("data:")) { _warnHost = null; _warnUri = null; } // our own error pages keep the failed URL
        _lastNavUri = url;
        // Each navigation let through starts a fresh report and turns the loading indicator on.
        Report = new TrackingReport();
        _win.ReportChanged(this);
        _win.SetLoading(this, true);
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        _win.SetLoading(this, false);
        // Successful and cancelled navigations need nothing more; only other failures can lead to
        // the warning page.
        if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;

        // https failed on a host we upgraded: show the warning page with the plaintext URL
        // rather than an error.
        string host = UrlRules.Host(_lastNavUri);
        if (_lastNavUri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            && _httpAttempts.Contains(host))
        {
            string httpUrl = "http://" + _lastNavUri["https://".Length..];
            Core!.NavigateToString(Shared.WarnPage(host, httpUrl, App.PageTheme));
            // _warnUri keeps the https URL for the omnibox, while the page is given the http one.
            _warnHost = host; _warnUri = _lastNavUri;
            _win.TabChanged(this);
        }
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // The deferral holds the request open until the new tab's engine is ready; the
        // continuation runs on the UI thread through the captured synchronization context.
        var deferral = e.GetDeferral();
        e.Handled = true;
        var tab = _win.NewTab(null, true, true);
        tab.Ready.ContinueWith(_ =>
        {
            e.NewWindow = tab.Core;
            deferral.Complete();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Autoplay maps to null and returns before any deferral, leaving the engine's default; any
        // unlisted kind still gets a generic prompt.
        string? what = e.PermissionKind switch
        {
            CoreWebView2PermissionKind.Geolocation => "know your location",
            CoreWebView2PermissionKind.Camera => "use your camera",
            CoreWebView2PermissionKind.Microphone => "use your microphone",
            CoreWebView2PermissionKind.Notifications => "show notifications",
            CoreWebView2PermissionKind.ClipboardRead => "read your clipboard",
            CoreWebView2PermissionKind.MultipleAutomaticDownloads => "download several files",
            CoreWebView2PermissionKind.FileReadWrite => "read and change files you open",
            CoreWebView2PermissionKind.WindowManagement => "manage windows on your screens",
            // Autoplay is left to the engine's default; no prompt.
            CoreWebView2PermissionKind.Autoplay => null,
            _ => "use a restricted browser feature",
        };
        if (what is null) return;

        // The deferral lets the handler return while the dialog runs later on the dispatcher;
        // completing it hands State back to the engine.
        var deferral = e.GetDeferral();
        string host = UrlRules.Host(e.Uri);
        _win.Dispatcher.BeginInvoke(() =>
        {
            // MessageBoxResult.No is the default result, so dismissing the prompt without choosing
            // denies.
            bool ok = MessageBox.Show(_win,
                (host.Length > 0 ? host : "This page") + " wants to " + what + ".\n\n"
                + "Your choice applies only this time.",
                "ElbeVio Portal", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                == MessageBoxResult.Yes;
            e.State = ok ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            // The decision is not stored in the profile, which matches the "only this time"
            // wording.
            e.SavesInProfile = false;
            Report.Permissions.Add((what, ok ? "you allowed" : "you blocked"));
            _win.ReportChanged(this);
            deferral.Complete();
        });
    }

    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        // Every download is redirected into the Downloads folder, which is created if missing,
        // under a name no existing file uses.
        string dir = DownloadsFolder();
        Directory.CreateDirectory(dir);
        string name = Path.GetFileName(e.ResultFilePath);
        if (string.IsNullOrWhiteSpace(name)) name = "download";
        string path = Path.Combine(dir, name);
        // Counts up until a free name is found: if "report.pdf" exists, try "report (1).pdf", then
        // "report (2).pdf".
        for (int i = 1; File.Exists(path); i++)
            path = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        e.ResultFilePath = path;

        // The lambda captures the final path, so the toast and Explorer's /select point at the
        // file actually written.
        e.DownloadOperation.StateChanged += (_, _) =>
        {
            if (e.DownloadOperation.State == CoreWebView2DownloadState.Completed)
                _win.Toast("Saved " + Path.GetFileName(path) + " to Downloads", "Show",
                    () => Process.Start("explorer.exe", "/select,\"" + path + "\""));
        };
    }

    private static string DownloadsFolder()
    {
        // Uses the shell's known-folder lookup; a nonzero result or null path falls back to a
        // "Downloads" folder under the user profile.
        return SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out var p) == 0
            && p is not null ? p : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out string? path);

    /// <summary>
    /// Messages are expected as a JSON object with a type "t" and a key "k"; only known types with
    /// recognised keys change the report.
    /// </summary>
    private void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Checked on each message, so turning reporting off stops counting even where the monitor
        // script is still injected.
        if (!App.Store.Settings.TrackingReport) return;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("t", out var typeEl)) return;
            string? key = root.TryGetProperty("k", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
            // A "t" that is not a string falls to default rather than throwing from GetString.
            switch (typeEl.ValueKind == JsonValueKind.String ? typeEl.GetString() : null)
            {
                // {"t":"fp","k":X} is counted only if X is in FingerprintLabels, and "param" only
                // if the key is in TrackingParams.
                case "fp" when key is not null && Shared.FingerprintLabels.ContainsKey(key):
                    Report.Fingerprinting.Add(key); break;
                case "param" when key is not null && Shared.TrackingParams.Contains(key):
                    Report.Params.Add(key); break;
                case "beacon":
                    Report.Beacons++; break;
                default:
                    // Unknown types return here, so ReportChanged is not raised for them.
                    return;
            }
            _win.ReportChanged(this);
        }
        catch (JsonException) { } // page sent something malformed; nothing to say about it
    }

    private async Task LoadFaviconAsync()
    {
        try
        {
            using var stream = await Core!.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png);
            // A missing or empty favicon clears the icon instead of leaving the previous site's.
            if (stream is null || stream.Length == 0) { _headerIcon.Source = null; return; }
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the image stays valid after the
            // using block disposes the stream.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = stream;
            img.EndInit();
            _headerIcon.Source = img;
        }
        catch { _headerIcon.Source = null; }
    }
}
