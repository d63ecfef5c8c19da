/*
 * Boots the tray app and wires its parts together. Settings load first, then the theme is applied,
 * the monitor starts, and the shell view model, alert checker, taskbar widget and tray icon are
 * built. Each snapshot the shell applies raises SnapshotApplied, which RaiseAlerts turns into
 * balloon tips. Settings edits arrive through SettingsService.Previewed, and ApplySettings pushes
 * them into the theme, the widget and the monitor. Exit runs only from the tray menu: it stops the
 * monitor, removes the tray icon, saves settings and shuts down.
 */
using System.IO;
using System.Windows;
using Metric.Core.Configuration;
using Metric.Core.Monitoring;
using Metric.Core.Theming;
using Metric.Services;
using Metric.UI;
using Metric.UI.ViewModels;
using Metric.UI.Windows;
using Forms = System.Windows.Forms;

namespace Metric;

/// <summary>
/// Starts Metric: settings, theme, monitor, the taskbar widget and the tray icon. The app lives in
/// the tray and ends only through its Exit command.
/// </summary>
public partial class App : Application
{
    private readonly ThemeService _theme = new();
    private SettingsService _settings = null!;
    private MonitoringService _monitor = null!;
    private ShellViewModel _shell = null!;
    private NotificationService _alerts = null!;
    private TaskbarWidget _widget = null!;
    private Forms.NotifyIcon _tray = null!;
    private PopupWindow? _popup;
    private SettingsWindow? _settingsWindow;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The log comes first because SettingsService logs a warning when settings.json can't be
        // read.
        Log.Initialize(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Metric"));

        _settings = new SettingsService();
        var s = _settings.Current;
        // The palette is applied before any window exists, so its brushes are already in the
        // application resources when the widget is built.
        _theme.Apply(ThemeService.Resolve(s.Appearance.ThemeMode));

        _monitor = new MonitoringService();
        _monitor.SetNetworkAdapter(s.Network.PreferredAdapter);
        _monitor.ConfigurePing(s.Network.PingHost, s.Network.PingIntervalSeconds);
        // The monitor samples the union from SampledMetrics, not only what the widget shows.
        _monitor.Start(SampledMetrics(), s.General.UpdateSpeed.ToMilliseconds(), s.General.HistoryLength);

        _shell = new ShellViewModel(_settings, _monitor, _theme);
        _shell.BuildItems();
        // NotificationService keeps this same AppSettings object, which lives as long as the app,
        // so later notification edits reach it without a rebuild.
        _alerts = new NotificationService(s);
        _shell.SnapshotApplied += RaiseAlerts;

        _widget = new TaskbarWidget(_shell, _settings, _theme) { WidgetClicked = OpenPanel };
        if (s.General.ShowWidget) _widget.Show();

        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open panel", null, (_, _) => OpenPanel());
        menu.Items.Add("Settings", null, (_, _) => OpenSettings());
        menu.Items.Add("Exit", null, (_, _) => ExitApp());
        _tray = new Forms.NotifyIcon { Icon = IconFactory.CreateTrayIcon(), Text = "Metric", ContextMenuStrip = menu, Visible = true };
        // Only a left click opens the panel; a right click is left to the tray's context menu.
        _tray.MouseClick += (_, args) => { if (args.Button == Forms.MouseButtons.Left) OpenPanel(); };

        StartupService.SetEnabled(s.General.LaunchWithWindows);
        // This is subscribed only once the widget, monitor and tray all exist, so a preview never
        // reaches an unset field.
        _settings.Previewed += ApplySettings;

        if (!s.General.StartMinimizedToTray) OpenSettings();
    }

    /// <summary>What the widget shows, plus every metric the details panel and the health score read.</summary>
    private HashSet<MetricType> SampledMetrics()
    {
        var s = _settings.Current;
        var metrics = s.EnabledMetricTypes();
        metrics.UnionWith(MetricCatalog.Visible);
        // Ping is dropped whenever it is disabled, even when it is enabled for the widget or
        // listed in MetricCatalog.Visible.
        if (!s.Network.EnablePing) metrics.Remove(MetricType.NetworkPing);
        return metrics;
    }

    /// <summary>Live preview: puts every edit from the settings window into effect at once.</summary>
    private void ApplySettings()
    {
        var s = _settings.Current;
        var theme = ThemeService.Resolve(s.Appearance.ThemeMode);
        // Dark and Light are single shared instances, so a reference comparison tells whether the
        // palette changed. This skips rewriting all ten brushes and raising ThemeChanged on every
        // edit.
        if (theme != _theme.Current) _theme.Apply(theme);

        _shell.BuildItems();
        _widget.ApplyAppearance();
        _widget.Reposition();
        if (s.General.ShowWidget) _widget.Show();
        else _widget.Hide();

        _monitor.SetEnabled(SampledMetrics());
        _monitor.SetInterval(s.General.UpdateSpeed.ToMilliseconds());
        _monitor.SetNetworkAdapter(s.Network.PreferredAdapter);
        _monitor.ConfigurePing(s.Network.PingHost, s.Network.PingIntervalSeconds);
    }

    private void RaiseAlerts()
    {
        // There is nothing to check until the shell holds a snapshot.
        if (_shell.Latest is not { } snapshot) return;
        // UTC time feeds the sustain and cooldown timing. Each message gets its own five-second
        // warning balloon.
        foreach (var message in _alerts.Check(snapshot, DateTime.UtcNow))
            _tray.ShowBalloonTip(5000, "Metric", message, Forms.ToolTipIcon.Warning);
    }

    /// <summary>The panel builds its rows once, when loaded, so each opening gets a new one.</summary>
    private void OpenPanel()
    {
        // Closing the old panel first keeps only one open.
        _popup?.Close();
        _popup = new PopupWindow(_shell, _settings, _theme, _monitor);
        _popup.ShowNear(_widget);
    }

    private void OpenSettings()
    {
        // A second request restores the existing window from minimized and brings it forward
        // instead of opening another.
        if (_settingsWindow is { } open)
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        _settingsWindow = new SettingsWindow(_settings, _theme, _monitor, _shell);
        // Clearing the field on close lets the next call build a new window.
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
    }

    private void ExitApp()
    {
        _monitor.Dispose();
        // The tray icon is hidden before it is disposed.
        _tray.Visible = false;
        _tray.Dispose();
        // Saving here also keeps preview edits that were never written through Update.
        _settings.Save();
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The log closes last, after every step of exit had its chance to write to it.
        Log.Shutdown();
        base.OnExit(e);
    }
}
