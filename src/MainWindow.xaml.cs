/*
 * Runs one browser window. It owns the list of tabs and keeps the toolbar, address box, title and
 * tracking-report pill in step with whichever tab is current. Menu, button and keyboard commands
 * are routed to that tab's web view core. Tabs report back through TabChanged, SetLoading and
 * ReportChanged, and each of these returns early unless the calling tab is the current one, so a
 * background tab never repaints the shared chrome. Theme, bookmarks and settings are read from
 * App.Store. Closing may be held back once so browsing data can be cleared first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ElbeVio.Portal.Core;
using Microsoft.Web.WebView2.Core;

namespace ElbeVio.Portal
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set once in the constructor. It is passed to every tab and picks the title suffix and
        /// the wording of the clear-data prompt.
        /// </summary>
        public bool PrivateMode { get; }

        /// <summary>
        /// Tabs in strip order. This order decides which neighbour is selected after a close and
        /// the direction of the Ctrl+Tab cycle.
        /// </summary>
        private readonly List<Tab> _tabs = new();
        /// <summary>
        /// The tab the toolbar reflects. It is null until the first tab is selected, which is why
        /// most handlers use null-conditional access.
        /// </summary>
        private Tab _current;

        // (id, label, mark)
        private static readonly (string Id, string Label, string Mark)[] Themes =
        {
            ("light", "Light", "\uE706"), ("dark", "Dark", "\uE708"), ("grey", "Grey", "\uE753"), ("system", "Match system", "\uE770"),
        };

        /// <summary>
        /// Saved by SetFullscreen(true) and restored by SetFullscreen(false).
        /// </summary>
        private WindowState _stateBeforeFullscreen;
        private WindowStyle _styleBeforeFullscreen;

        /// <summary>
        /// Replaced by every Toast call, so only the latest toast's action can run.
        /// </summary>
        private Action _toastAction;
        /// <summary>
        /// Hides the toast five seconds after the most recent Toast call, because Toast restarts it
        /// each time.
        /// </summary>
        private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Set before the exit clear starts, so the second Close call passes straight through
        /// instead of clearing again.
        /// </summary>
        private bool _clearedOnExit;

        public MainWindow(bool privateMode)
        {
            InitializeComponent();
            PrivateMode = privateMode;
            if (privateMode)
            {
                Title = "ElbeVio Portal (Private)";
                PrivateBadge.Visibility = Visibility.Visible;
                TopBar.BorderThickness = new Thickness(0, 0, 0, 2);
            }
            // The timer acts as a one-shot: it stops itself after hiding the toast.
            _toastTimer.Tick += (_, _) => { ToastBox.Visibility = Visibility.Collapsed; _toastTimer.Stop(); };
            App.ThemeChanged += OnThemeChanged;
            // Unhooking on Closed stops a closed window from still reacting to the static App
            // theme event.
            Closed += (_, _) => App.ThemeChanged -= OnThemeChanged;
            Closing += OnClosing;
            PreviewKeyDown += OnKey;
            // No tab exists yet here, so with _current null the report count shows 0.
            SyncThemePill();
            SyncReportPill();
        }

        // ---- tabs ----

        public Tab NewTab(string url, bool select = true, bool openerPopup = false)
        {
            // Popups and null urls start with no address. Any other argument is resolved by
            // ToAddress.
            var tab = new Tab(this, openerPopup || url == null ? null : ToAddress(url), PrivateMode, openerPopup);
            _tabs.Add(tab);
            Pages.Children.Add(tab.View);
            TabStrip.Children.Add(tab.Header);
            // Core only exists once Ready completes, and the continuation may run off the UI
            // thread, so wiring is marshalled back through the Dispatcher. If Core is still null,
            // the tab gets neither the crash toast nor the shortcut keys.
            tab.Ready.ContinueWith(_ => Dispatcher.Invoke(() =>
            {
                if (tab.Core == null) return;
                tab.Core.ProcessFailed += (_, _) => Toast("This page stopped working. Reload to try again.");
                WireKeys(tab);
            }));
            // The first tab is selected even when select is false, so _current is set as soon as
            // any tab exists.
            if (select || _current == null) SelectTab(tab);
            else tab.SetSelected(false);
            return tab;
        }

        private static string ToAddress(string arg) =>
            Path.IsPathRooted(arg) && File.Exists(arg) ? new Uri(arg).AbsoluteUri : UrlRules.ToUri(arg);

        /// <summary>
        /// Every tab gets SetSelected, with true only for the chosen one. The toolbar and report
        /// pill are then refreshed from it.
        /// </summary>
        public void SelectTab(Tab tab)
        {
            _current = tab;
            foreach (var t in _tabs) t.SetSelected(t == tab);
            TabChanged(tab);
            SyncReportPill();
        }

        /// <summary>
        /// The tab that slides into the closed one's index is selected, or the new last tab if the
        /// closed one was last. For example, closing index 2 of 3 tabs leaves 2 and selects index
        /// 1. Closing the only tab closes the window. The view is disposed before any reselection.
        /// </summary>
        public void CloseTab(Tab tab)
        {
            int i = _tabs.IndexOf(tab);
            if (i < 0) return;
            _tabs.RemoveAt(i);
            Pages.Children.Remove(tab.View);
            TabStrip.Children.Remove(tab.Header);
            tab.View.Dispose();
            if (_tabs.Count == 0) { Close(); return; }
            if (_current == tab) SelectTab(_tabs[Math.Min(i, _tabs.Count - 1)]);
        }

        /// <summary>
        /// Returns early for background tabs. The address text is left alone while the box has
        /// keyboard focus, so the user's typing is not overwritten. The hint shows only when the
        /// box is empty and unfocused.
        /// </summary>
        public void TabChanged(Tab tab)
        {
            if (tab != _current) return;
            if (!Address.IsKeyboardFocused) Address.Text = tab.DisplayUri;
            AddressHint.Visibility = Address.Text.Length == 0 && !Address.IsKeyboardFocused ? Visibility.Visible : Visibility.Collapsed;
            // Both history buttons stay disabled until the tab's Core exists.
            BackBtn.IsEnabled = tab.Core?.CanGoBack ?? false;
            FwdBtn.IsEnabled = tab.Core?.CanGoForward ?? false;
            StarBtn.Content = App.Store.IsBookmarked(tab.DisplayUri) ? "\uE735" : "\uE734";
            // For example: "News - ElbeVio Portal (Private)". An empty or "New Tab" title shows
            // only the app name.
            Title = (string.IsNullOrEmpty(tab.Title) || tab.Title == "New Tab" ? "" : tab.Title + " - ") + "ElbeVio Portal" + (PrivateMode ? " (Private)" : "");
        }

        /// <summary>
        /// The reload button's glyph doubles as loading state, because Reload_Click compares
        /// against the loading glyph to choose between Stop and Reload.
        /// </summary>
        public void SetLoading(Tab tab, bool loading)
        {
            if (tab != _current) return;
            Progress.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            Progress.IsIndeterminate = loading;
            ReloadBtn.Content = loading ? "\uE711" : "\uE72C";
            ReloadBtn.ToolTip = loading ? "Stop" : "Reload (F5)";
        }

        // ---- toolbar ----

        private void Back_Click(object s, RoutedEventArgs e) => _current?.Core?.GoBack();
        private void Forward_Click(object s, RoutedEventArgs e) => _current?.Core?.GoForward();
        private void Reload_Click(object s, RoutedEventArgs e)
        {
            // Compares against the glyph SetLoading shows while loading, so a click stops a load
            // in progress and otherwise reloads.
            if (ReloadBtn.Content as string == "\uE711") _current?.Core?.Stop();
            else _current?.Core?.Reload();
        }
        private void Home_Click(object s, RoutedEventArgs e) => _current?.Navigate(Shared.HomeUrl);
        /// <summary>
        /// Focus moves to the address box of the new selected blank tab so the user can type at
        /// once.
        /// </summary>
        private void NewTab_Click(object s, RoutedEventArgs e) { NewTab(null); Address.Focus(); }

        /// <summary>
        /// Enter with blank text does nothing. Typed text goes to UrlRules.ToUri, not ToAddress, so
        /// a typed path is not checked on disk. Escape restores the current tab's address, and both
        /// keys hand focus back to the page.
        /// </summary>
        private void Address_KeyDown(object s, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && _current != null)
            {
                string text = Address.Text.Trim();
                if (text.Length == 0) return;
                _current.Navigate(UrlRules.ToUri(text));
                _current.View.Focus();
            }
            else if (e.Key == Key.Escape && _current != null)
            {
                Address.Text = _current.DisplayUri;
                _current.View.Focus();
            }
        }

        private void Address_GotFocus(object s, KeyboardFocusChangedEventArgs e)
        {
            AddressHint.Visibility = Visibility.Collapsed;
            // SelectAll is queued through the dispatcher, so it runs after the current focus event
            // has finished rather than inside it.
            Dispatcher.BeginInvoke(Address.SelectAll);
        }

        private void Star_Click(object s, RoutedEventArgs e) => ToggleBookmark();
        /// <summary>
        /// The bookmark is keyed by the current display address. TabChanged then redraws the star
        /// glyph from the store.
        /// </summary>
        private void ToggleBookmark()
        {
            if (_current == null) return;
            App.Store.ToggleBookmark(_current.DisplayUri, _current.Title);
            TabChanged(_current);
        }

        /// <summary>
        /// The menu is rebuilt from App.Store on every click, so it lists current bookmarks. An
        /// empty store shows a single disabled hint row.
        /// </summary>
        private void Bookmarks_Click(object s, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = BookmarksBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            if (App.Store.Bookmarks.Count == 0)
                menu.Items.Add(new MenuItem { Header = "No bookmarks yet — click the star.", IsEnabled = false });
            foreach (var b in App.Store.Bookmarks)
            {
                var url = b.Url;
                // A TextBlock header shows the title as plain text, so an underscore in a title is
                // not turned into an access key. Each click opens the bookmark in a new, selected
                // tab.
                var item = new MenuItem { Header = new TextBlock { Text = b.Title }, ToolTip = url };
                item.Click += (_, _) => NewTab(url);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void ThemePill_Click(object s, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = ThemePill, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            foreach (var (id, label, _) in Themes)
            {
                // Only the entry whose id equals the stored theme is checked.
                var item = new MenuItem { Header = label, IsCheckable = true, IsChecked = App.Store.Settings.Theme == id };
                item.Click += (_, _) => App.SetTheme(id);
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Runs in every open window on each theme change, and each tab re-applies the theme to its
        /// own view.
        /// </summary>
        private void OnThemeChanged()
        {
            SyncThemePill();
            foreach (var tab in _tabs) tab.ApplyTheme();
        }

        private void SyncThemePill()
        {
            // First throws if the stored theme id matches none of the Themes entries. For
            // "system", the pill shows the shorter "System" instead of the menu label.
            var t = Themes.First(t => t.Id == App.Store.Settings.Theme);
            ThemeIcon.Text = t.Mark;
            ThemeLabel.Text = t.Id == "system" ? "System" : t.Label;
        }

        private void Menu_Click(object s, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = MenuBtn, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // The gesture text is only displayed. The keys themselves are handled in OnKey.
            void Add(string header, Action act, string gesture = null)
            {
                var item = new MenuItem { Header = header, InputGestureText = gesture ?? "" };
                item.Click += (_, _) => act();
                menu.Items.Add(item);
            }
            Add("New Tab", () => NewTab(null), "Ctrl+T");
            // The private window is shown first and then given one selected blank tab.
            Add("New Private Window", () => { var w = new MainWindow(true); w.Show(); w.NewTab(null, true); }, "Ctrl+Shift+N");
            menu.Items.Add(new Separator());
            Add("Clear Browsing Data…", ConfirmClearData, "Ctrl+Shift+Del");
            Add("Privacy Settings…", () => new SettingsWindow { Owner = this }.ShowDialog());
            menu.Items.Add(new Separator());
            Add("Print…", () => _current?.Core?.ShowPrintUI(), "Ctrl+P");
            menu.Items.Add(new Separator());
            Add("About ElbeVio Portal", () => MessageBox.Show(this,
                "ElbeVio Portal for Windows\nPublished by Sam Example · Project Sample\n\nA fast, private web browser built for ElbeVio.\nPrivate by default: tracker/ad blocking, HTTPS-only, tracking-link cleanup and Global Privacy Control. Search: DuckDuckGo.\n\nhttps://browser.example",
                "About ElbeVio Portal", MessageBoxButton.OK, MessageBoxImage.Information));
            menu.IsOpen = true;
        }

        // ---- tracking report pill ----

        public void ReportChanged(Tab tab)
        {
            // Only the current tab's report drives the pill. If the popup is open it is rebuilt in
            // place, so it stays live while visible.
            if (tab != _current) return;
            SyncReportPill();
            if (ReportPopup.IsOpen) BuildReport();
        }

        /// <summary>
        /// Recomputes the pill from current settings and the current tab without needing a tab
        /// argument.
        /// </summary>
        public void RefreshReportPill() => SyncReportPill();

        private void SyncReportPill()
        {
            // Visibility follows the TrackingReport setting, but the count and colours are updated
            // either way. Resource references rather than fixed brushes let the colours follow
            // later theme changes.
            ReportPill.Visibility = App.Store.Settings.TrackingReport ? Visibility.Visible : Visibility.Collapsed;
            int count = _current?.Report.BlockedCount ?? 0;
            ReportCount.Text = count.ToString();
            if (count > 0)
            {
                ReportPill.SetResourceReference(BackgroundProperty, "AccentSoft");
                ReportPill.SetResourceReference(ForegroundProperty, "Accent");
            }
            else
            {
                ReportPill.SetResourceReference(BackgroundProperty, "FieldBg");
                ReportPill.SetResourceReference(ForegroundProperty, "Fg");
            }
            // For example, 1 gives "1 tracker request blocked" and 3 gives "3 tracker requests
            // blocked".
            ReportPill.ToolTip = $"Tracking report: {count} tracker request{(count == 1 ? "" : "s")} blocked";
        }

        private void ReportPill_Click(object s, RoutedEventArgs e)
        {
            BuildReport();
            ReportPopup.IsOpen = true;
        }

        private void BuildReport()
        {
            // Without a tab, an empty report is used, so the fallback message appears.
            var report = _current?.Report ?? new TrackingReport();
            // A tab with no address yet is labelled "New tab" instead of a host.
            ReportHost.Text = _current?.DisplayUri is { Length: > 0 } uri ? UrlRules.Host(uri) : "New tab";
            ReportBody.Children.Clear();

            // Sorted by hits descending, then by name. A tracker with 5 hits comes first, and two
            // trackers with 2 hits each follow alphabetically.
            Section($"Blocked trackers ({report.Blocked.Count})",
                report.Blocked.OrderByDescending(kv => kv.Value.Hits).ThenBy(kv => kv.Key)
                    .Select(kv => (kv.Key, kv.Value.Category, $"×{kv.Value.Hits}")));
            // Each fingerprinting key indexes Shared.FingerprintLabels. Entry 0 is the row name
            // and entry 1 the detail.
            Section("Fingerprinting attempts",
                report.Fingerprinting.OrderBy(k => k).Select(k => (Shared.FingerprintLabels[k][0], Shared.FingerprintLabels[k][1], "")));
            if (report.Params.Count > 0)
                Section("Tracking links cleaned", new[] { ("Removed tracking tags from links", string.Join(", ", report.Params.OrderBy(p => p)), "") });
            if (report.Beacons > 0)
                Section("Background beacons", new[] { ("Click and leave-page reports", "Blocked", $"×{report.Beacons}") });
            // Permissions keep their recorded order, with both name and verdict capitalised by
            // Cap.
            Section("Permissions requested", report.Permissions.Select(p => (Cap(p.Permission), Cap(p.Verdict), "")));
            // The heading shows the full count, but at most 40 rows are listed, busiest first.
            Section($"Other outside sites contacted ({report.ThirdParty.Count})",
                report.ThirdParty.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Take(40)
                    .Select(kv => (kv.Key, "Allowed — not a known tracker", $"×{kv.Value}")));

            // Section skips empty row sets, so an entirely empty report leaves ReportBody with no
            // children and gets this message instead.
            if (ReportBody.Children.Count == 0)
            {
                var empty = new TextBlock { Text = "Nothing to report — no trackers or fingerprinting found on this page yet.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
                empty.SetResourceReference(ForegroundProperty, "DimFg");
                ReportBody.Children.Add(empty);
            }
        }

        private void Section(string heading, IEnumerable<(string Name, string Detail, string Count)> rows)
        {
            // Rows are materialised once, so the emptiness check and the loop do not run the query
            // twice.
            var list = rows.ToList();
            if (list.Count == 0) return;
            var title = new TextBlock { Text = heading, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 4) };
            title.SetResourceReference(ForegroundProperty, "Fg");
            ReportBody.Children.Add(title);
            foreach (var (name, detail, count) in list)
            {
                // Two columns: the name, with an optional detail beneath it, fills the left, and
                // the count is sized to its content on the right.
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition());
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var stack = new StackPanel();
                var n = new TextBlock { Text = name, TextTrimming = TextTrimming.CharacterEllipsis };
                n.SetResourceReference(ForegroundProperty, "Fg");
                var d = new TextBlock { Text = detail, FontSize = 11, TextWrapping = TextWrapping.Wrap };
                d.SetResourceReference(ForegroundProperty, "DimFg");
                stack.Children.Add(n);
                // An empty detail adds no second line, so the row stays a single line high.
                if (detail.Length > 0) stack.Children.Add(d);
                var c = new TextBlock { Text = count, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
                c.SetResourceReference(ForegroundProperty, "DimFg");
                Grid.SetColumn(c, 1);
                row.Children.Add(stack);
                row.Children.Add(c);
                ReportBody.Children.Add(row);
            }
        }

        /// <summary>
        /// Upper-cases only the first character, so "camera" becomes "Camera". An empty string is
        /// returned unchanged.
        /// </summary>
        internal static string Cap(string s) => s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1);

        // ---- toast ----

        public void Toast(string text, string button = null, Action action = null)
        {
            // Only one toast exists at a time: a new call replaces the text, button and action of
            // any toast still shown. Without a button label the button is hidden.
            ToastText.Text = text;
            _toastAction = action;
            ToastButton.Content = button;
            ToastButton.Visibility = button != null ? Visibility.Visible : Visibility.Collapsed;
            ToastBox.Visibility = Visibility.Visible;
            // Stop then Start restarts the five-second countdown from this call.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void ToastButton_Click(object s, RoutedEventArgs e)
        {
            // The timer keeps running after this and later only hides an already hidden box.
            _toastAction?.Invoke();
            ToastBox.Visibility = Visibility.Collapsed;
        }

        // ---- fullscreen ----

        public void SetFullscreen(bool on)
        {
            // Both bars are hidden while fullscreen is on and shown again when it is off.
            TopBar.Visibility = TabBar.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            if (on)
            {
                _stateBeforeFullscreen = WindowState;
                _styleBeforeFullscreen = WindowStyle;
                WindowStyle = WindowStyle.None;
                // A window that is already maximised is first set to Normal, so it is maximised
                // afresh under the borderless style.
                if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
                WindowState = WindowState.Maximized;
            }
            else
            {
                // Style is restored before state, so a window that was maximised returns maximised
                // with its frame.
                WindowStyle = _styleBeforeFullscreen;
                WindowState = _stateBeforeFullscreen;
            }
        }

        // ---- clear browsing data ----

        private void ConfirmClearData()
        {
            string scope = PrivateMode ? "this private window" : "ElbeVio Portal. You'll be signed out of websites. Bookmarks are kept";
            // Cancel is the default button, and any result other than OK returns without clearing.
            if (MessageBox.Show(this, $"Delete cookies, site storage, cache and saved site logins for {scope}?",
                    "Clear browsing data", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
            // With no view nothing is cleared, and a failed clear may leave data behind: neither is a success.
            var core = _current?.Core;
            // The toast is posted back through the Dispatcher because the continuation may run off
            // the UI thread.
            ClearDataAsync(core).ContinueWith(t => Dispatcher.Invoke(() => Toast(core != null && t.IsCompletedSuccessfully
                ? "Browsing data cleared" : "Browsing data could not be cleared. Try again.")));
        }

        /// <summary>
        /// Clears the profile behind the given view. A null core yields an already completed task,
        /// so callers can await without a check.
        /// </summary>
        public static Task ClearDataAsync(CoreWebView2 core) => core == null ? Task.CompletedTask : core.Profile.ClearBrowsingDataAsync();

        private async void OnClosing(object sender, CancelEventArgs e)
        {
            // Private windows do not count, so closing the last normal window triggers the clear
            // even while private windows remain.
            bool lastNormal = !PrivateMode && !Application.Current.Windows.OfType<MainWindow>().Any(w => w != this && !w.PrivateMode);
            // The clear runs only when the setting is on, this is the last normal window, it has
            // not run yet, and a live view exists.
            if (!App.Store.Settings.ClearOnExit || !lastNormal || _clearedOnExit || _current?.Core == null) return;
            // The first close is cancelled and the clear is awaited for at most eight seconds.
            // Timeouts and failures are ignored, then Close runs again, and _clearedOnExit lets
            // that pass return at once.
            e.Cancel = true;
            _clearedOnExit = true;
            try { await ClearDataAsync(_current.Core).WaitAsync(TimeSpan.FromSeconds(8)); } catch { }
            Close();
        }

        // ---- keyboard shortcuts ----

        private void WireKeys(Tab tab) => tab.View.PreviewKeyDown += (_, e) => OnKey(this, e);

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Both the window and, once wired, each tab's view feed this handler. Ctrl+T requires
            // no Shift, while Ctrl+W, L and D match with or without it.
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            // Alt combinations arrive as Key.System, so the real key is read from SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            bool alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
            bool handled = true;
            if (ctrl && !shift && key == Key.T) { NewTab(null); Address.Focus(); }
            else if (ctrl && shift && key == Key.N) { var w = new MainWindow(true); w.Show(); w.NewTab(null); }
            else if (ctrl && key == Key.W) { if (_current != null) CloseTab(_current); }
            else if (ctrl && key == Key.L) Address.Focus();
            else if (ctrl && key == Key.D) ToggleBookmark();
            else if (ctrl && shift && key == Key.Delete) ConfirmClearData();
            else if (alt && key == Key.Left) _current?.Core?.GoBack();
            else if (alt && key == Key.Right) _current?.Core?.GoForward();
            else if (ctrl && key == Key.Tab && _tabs.Count > 1)
            {
                int i = _current == null ? 0 : _tabs.IndexOf(_current);
                // Cycles with wrap-around. With 3 tabs and index 2, Ctrl+Tab gives (2+1)%3=0 and
                // Ctrl+Shift+Tab gives (2+2)%3=1. Adding Count-1 instead of subtracting 1 keeps
                // the sum non-negative.
                SelectTab(_tabs[(i + (shift ? _tabs.Count - 1 : 1)) % _tabs.Count]);
            }
            else handled = false;
            // Unmatched keys are left unhandled, so they reach the page or the focused control.
            if (handled) e.Handled = true;
        }
    }
}
