/*
 * WPF window for administering the local agent. It shows the service state, the listen port and
 * the direct-access settings, and edits the password, view-only mode and IP allow list through
 * AgentConfigService. RefreshStatus rereads everything from the service and the files when the
 * window loads and after each successful password, disable or start action. IP list edits change
 * the displayed collection first, then save the whole collection, and undo the change if the save
 * fails. All feedback goes through one message banner.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Belrenor.AgentConfig;

public partial class MainWindow : Window
{
    private static readonly Brush Success = new SolidColorBrush(Color.FromRgb(0x4C, 0xD7, 0x87));
    private static readonly Brush Danger = new SolidColorBrush(Color.FromRgb(0xF1, 0x70, 0x6B));
    private static readonly Brush Warning = new SolidColorBrush(Color.FromRgb(0xF0, 0xB2, 0x4A));
    private static readonly Brush Faint = new SolidColorBrush(Color.FromRgb(0x5A, 0x6B, 0x7C));

    private readonly AgentConfigService _config = new();
    /// <summary>
    /// Bound to IpList and also passed to SetAllowedIps as the list to store, so what is shown is
    /// exactly what gets saved.
    /// </summary>
    private readonly ObservableCollection<string> _allowedIps = new();

    public MainWindow()
    {
        InitializeComponent();
        MachineNameText.Text = Environment.MachineName.ToUpperInvariant();
        var version = typeof(MainWindow).Assembly.GetName().Version;
        VersionText.Text = version is null ? "Endpoint administration" : $"Agent administration  v{version.Major}.{version.Minor}.{version.Build}";
        IpList.ItemsSource = _allowedIps;
        // The first refresh waits for Loaded so that the named controls already exist.
        Loaded += (_, _) => RefreshStatus();
    }

    private void RefreshStatus()
    {
        var (installed, running) = _config.GetServiceStatus();
        var port = _config.GetListenPort();
        if (!installed)
        {
            ServiceDot.Fill = Warning;
            ServiceStatusText.Text = "Agent service not installed";
            StartServiceButton.Visibility = Visibility.Collapsed;
        }
        else if (running)
        {
            ServiceDot.Fill = Success;
            ServiceStatusText.Text = "Agent service running";
            StartServiceButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            ServiceDot.Fill = Danger;
            ServiceStatusText.Text = "Agent service stopped";
            StartServiceButton.Visibility = Visibility.Visible;
        }

        // Without forUpdate, a missing or unreadable file comes back as defaults and shows as
        // Disabled instead of throwing here.
        var direct = _config.LoadDirectAccess();
        if (direct.IsUsable)
        {
            DirectDot.Fill = Success;
            DirectStatusText.Text = direct.AllowInput ? "Enabled - full control" : "Enabled - view only";
            // Set only when direct access is usable; otherwise the checkbox keeps its current
            // state.
            ViewOnlyCheck.IsChecked = !direct.AllowInput;
        }
        else
        {
            DirectDot.Fill = Faint;
            DirectStatusText.Text = "Disabled";
        }
        DisableButton.IsEnabled = direct.IsUsable;

        PortText.Text = $"TCP {port}";
        LastRefreshText.Text = $"Last checked {DateTime.Now:HH:mm:ss}";

        // Rebuilt from the file on every refresh. Each edit saves at once, so no pending change is
        // lost.
        _allowedIps.Clear();
        foreach (var ip in direct.AllowedViewerIps)
        {
            _allowedIps.Add(ip);
        }
        // An empty list means any address may connect, so the note is shown only in that case.
        AnyIpNote.Visibility = _allowedIps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshStatus();

    private void AddIp_Click(object sender, RoutedEventArgs e) => AddCurrentIp();

    private void IpInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            AddCurrentIp();
        }
    }

    private void AddCurrentIp()
    {
        var value = IpInput.Text.Trim();
        if (value.Length == 0)
        {
            return;
        }

        if (!AgentConfigService.IsValidIpRule(value))
        {
            ShowMessage($"'{value}' is not a valid IP address or range (e.g. 192.168.1.10 or 192.168.1.0/24).", isError: true);
            return;
        }

        // A case-insensitive check, like the service's Distinct. A duplicate only clears the
        // input, with no save and no message.
        if (_allowedIps.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            IpInput.Clear();
            return;
        }

        // Added before saving because SaveAllowedIps writes the collection itself. It is taken out
        // again if the save fails, although the input box stays cleared.
        _allowedIps.Add(value);
        IpInput.Clear();
        if (!SaveAllowedIps($"Added {value}. Only listed addresses can connect now."))
        {
            _allowedIps.Remove(value);
        }
    }

    private void RemoveIp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string value })
        {
            // The index is kept so that a failed save puts the entry back in its old position. The
            // Tag string identifies which entry's button was clicked.
            var index = _allowedIps.IndexOf(value);
            _allowedIps.Remove(value);
            if (!SaveAllowedIps(_allowedIps.Count == 0 ? "Removed. Any IP can connect again." : $"Removed {value}."))
            {
                _allowedIps.Insert(index, value);
            }
        }
    }

    /// <summary>
    /// Returns false when the save fails, so the caller puts the displayed list back as stored.
    /// </summary>
    private bool SaveAllowedIps(string message)
    {
        try
        {
            _config.SetAllowedIps(_allowedIps);
            // IP saves do not call RefreshStatus, so the any-IP note is updated here.
            AnyIpNote.Visibility = _allowedIps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            ShowMessage(message, isError: false);
            return true;
        }
        catch (Exception exception)
        {
            ShowMessage($"Could not save the IP list: {exception.Message}", isError: true);
            return false;
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var password = PasswordBox.Password;
        var confirm = ConfirmBox.Password;

        // Length is checked before the match, so a 9-character pair that matches is still rejected
        // for being too short.
        if (password.Length < 10)
        {
            ShowMessage("Password must be at least 10 characters.", isError: true);
            return;
        }
        if (password != confirm)
        {
            ShowMessage("The two passwords do not match.", isError: true);
            return;
        }

        try
        {
            // An unset (null) checkbox counts as not view-only, so input is allowed. SetPassword
            // also turns direct access on.
            _config.SetPassword(password, allowInput: !(ViewOnlyCheck.IsChecked ?? false));
            PasswordBox.Clear();
            ConfirmBox.Clear();
            ShowMessage(ViewOnlyCheck.IsChecked == true
                ? "Security policy applied. New sessions are view only."
                : "Security policy applied. New sessions permit remote control.", isError: false);
            // Refreshing after the save shows the stored state, such as the new full-control or
            // view-only label.
            RefreshStatus();
        }
        catch (Exception exception)
        {
            ShowMessage($"Could not save: {exception.Message}", isError: true);
        }
    }

    private void Disable_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _config.Disable();
            ShowMessage("Direct access disabled. This endpoint will reject direct viewer connections.", isError: false);
            RefreshStatus();
        }
        catch (Exception exception)
        {
            ShowMessage($"Could not disable: {exception.Message}", isError: true);
        }
    }

    private void StartService_Click(object sender, RoutedEventArgs e)
    {
        if (_config.TryStartService())
        {
            ShowMessage("Agent service started.", isError: false);
        }
        else
        {
            ShowMessage("Could not start the service. Check that it is installed.", isError: true);
        }
        // The status is refreshed whether or not the start worked, so the start button and dot
        // match the actual service state.
        RefreshStatus();
    }

    private void ShowMessage(string text, bool isError)
    {
        MessageText.Text = text;
        MessageText.Foreground = isError ? Danger : Success;
        // The background is dark red for errors and dark green for success, to match the text
        // colour set just above.
        MessageBanner.Background = new SolidColorBrush(isError ? Color.FromRgb(0x3A, 0x1D, 0x20) : Color.FromRgb(0x15, 0x35, 0x2A));
        MessageBanner.Visibility = Visibility.Visible;
    }
}
