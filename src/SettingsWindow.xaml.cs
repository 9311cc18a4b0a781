/*
 * Lets the user switch two stored settings and open the system network-status page; each checkbox
 * click writes straight into App.Store.Settings and saves at once, so there is no separate apply
 * step.
 */
using System.Diagnostics;
using System.Linq;
using System.Windows;
using ElbeVio.Portal.Core;

namespace ElbeVio.Portal;

/// <summary>Settings: clearing data on exit, the tracking report, network status.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        // Checkboxes start from the stored values; the click handlers read IsChecked back.
        ClearOnExit.IsChecked = App.Store.Settings.ClearOnExit;
        TrackingReport.IsChecked = App.Store.Settings.TrackingReport;
    }

    private void ClearOnExit_Click(object s, RoutedEventArgs e)
    {
        // Comparing with true turns an unset (null) value into false.
        App.Store.Settings.ClearOnExit = ClearOnExit.IsChecked == true;
        App.Store.SaveSettings();
    }

    private void TrackingReport_Click(object s, RoutedEventArgs e)
    {
        App.Store.Settings.TrackingReport = TrackingReport.IsChecked == true;
        App.Store.SaveSettings();
        // Every open MainWindow refreshes its report pill, not only the one that opened this
        // window.
        foreach (var main in Application.Current.Windows.OfType<MainWindow>())
            main.RefreshReportPill();
    }

    /// <summary>
    /// UseShellExecute lets the shell resolve the ms-settings: URI scheme instead of looking for an
    /// executable.
    /// </summary>
    private void OpenNetwork_Click(object s, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo("ms-settings:network-status") { UseShellExecute = true });

    private void Close_Click(object s, RoutedEventArgs e) => Close();
}
