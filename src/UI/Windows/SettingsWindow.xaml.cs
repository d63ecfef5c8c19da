/*
 * Builds the settings window's pages in code and wires each control straight to the shared
 * AppSettings object held by SettingsService. A navigation list picks the page, and RenderPage
 * throws away the current content and rebuilds it from the live settings, so any change that
 * alters other controls simply re-renders. Each control's setter writes the new value, then calls
 * Commit, which previews it at once and restarts a 300ms timer whose tick does the single disk
 * save. Small builder helpers turn a label, a getter and a setter into a switch, slider, combo or
 * chip row. Control values are set before their change handlers are attached, so building a page
 * never writes anything back.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Metric.Core.Configuration;
using Metric.Core.Monitoring;
using Metric.Core.Theming;
using Metric.Interop;
using Metric.Services;
using Metric.UI.Controls;
using Metric.UI.ViewModels;

namespace Metric.UI.Windows;

// The configuration surface. Edits to "Snap Mode", theme, font, scale, metric order and visibility
// land on AppSettings via SettingsService and are previewed live so the widget visibly reacts.
// Debounced save keeps slider drags from hammering the disk.
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Owns loading, previewing and saving of the shared settings object that every page reads and
    /// writes.
    /// </summary>
    private readonly SettingsService   _settings;
    private readonly ThemeService      _theme;
    private readonly MonitoringService _monitor;
    private readonly ShellViewModel    _shell;
    /// <summary>
    /// Single-shot save timer: Commit restarts it and its Tick stops it before saving, so a burst
    /// of edits ends in exactly one Save.
    /// </summary>
    private readonly DispatcherTimer   _saveDebounce;

    // Convenience alias so the builders below read like the rest of the UI.
    private AppSettings S => _settings.Current;
    /// <summary>
    /// Categories the user has folded on the Metrics page; kept only on this instance, so every
    /// category starts expanded each time the window opens.
    /// </summary>
    private readonly HashSet<MetricCategory> _collapsedCategories = new();

    public SettingsWindow(SettingsService settings, ThemeService theme, MonitoringService monitor, ShellViewModel shell)
    {
        _settings  = settings;
        _theme     = theme;
        _monitor   = monitor;
        _shell     = shell;

        InitializeComponent();

        // Example: edits at 0, 100 and 200ms each restart the timer, so one save runs at about
        // 500ms.
        _saveDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _saveDebounce.Tick += (_, _) => { _saveDebounce.Stop(); _settings.Save(); };

        // Picking a different nav entry discards the old page and builds the new one.
        NavList.SelectionChanged += (_, _) => RenderPage();

        // Re-apply the window effects when the theme changes while this window is open.
        _theme.ThemeChanged += OnThemeChanged;
        // The first page is built only once the window has loaded, after its effects have been
        // applied.
        Loaded += (_, _) => { WindowEffects.Apply(this, _theme.Current); RenderPage(); };
    }

    /// <summary>
    /// Before Loaded, the Loaded handler applies the current theme's effects instead, so a change
    /// in that gap is still picked up.
    /// </summary>
    private void OnThemeChanged(ColorTheme theme) { if (IsLoaded) WindowEffects.Apply(this, theme); }

    protected override void OnClosed(EventArgs e)
    {
        // Detaching the handler stops ThemeService from holding a reference to this closed window
        // and calling into it.
        _theme.ThemeChanged -= OnThemeChanged;
        base.OnClosed(e);
    }

    // ---- Edit + persist ----------------------------------------------------
    // Settings controls happen in bursts (slider drags, checkbox storms). Preview every change right
    // away so the widget and theme react the moment the user moves the slider, but coalesce the
    // actual disk write through the 300ms debounce.

    private void Commit()
    {
        // Preview runs synchronously on every change; only the save is deferred.
        _settings.Preview();        // live-apply every change to the widget/theme/etc instantly

        // Stop then Start resets the interval, so the save waits for 300ms of quiet rather than
        // firing mid-drag.
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    private void RenderPage()
    {
        // Pages are rebuilt from scratch, so any control that shows a derived value (counts,
        // active pill, slider position) reflects the current settings after a re-render.
        ContentHost.Children.Clear();
        // With no selection or an unknown Tag, the General page is shown.
        var page = (NavList.SelectedItem as ListBoxItem)?.Tag?.ToString() ?? "General";
        var root = page switch
        {
            "General"       => BuildGeneral(),
            "Metrics"       => BuildMetrics(),
            "Widget"        => BuildWidget(),
            "Notifications" => BuildNotifications(),
            _                => BuildGeneral(),
        };
        ContentHost.Children.Add(root);
    }

    // ---- Pages -------------------------------------------------------------

    private StackPanel BuildGeneral()
    {
        // Every page starts with its H1 title and then stacks its group cards below it.
        var page = Page("General");

        // Startup — launch at sign-in and the history depth, clearly on one page.
        page.Children.Add(GroupCard("Startup",
            Toggle("Launch on Windows", "Start Metric automatically when you sign in.",
                () => S.General.LaunchWithWindows,
                v  => { S.General.LaunchWithWindows = v; StartupService.SetEnabled(v); Commit(); }),
            SliderRow("History length", "How many samples the history graphs keep.", 60, 600,
                () => S.General.HistoryLength,
                v  => { S.General.HistoryLength = (int)v; Commit(); _shell.BuildItems(); }, "0")));

        // Everything reverts — settings, metric order, placement, scale, theme, fonts, icons — and
        // snaps back to where a first-time user lands. Confirmed first since it can't be undone.
        page.Children.Add(GroupCard("Reset",
            CardNote("Restore every setting — position, size, layout, scale, metrics, fonts and icons — to a fresh install. Applies instantly; no restart needed."),
            LeftButtons(GhostActionBtn("Reset to defaults", ResetDefaults))));

        // The startup setter also calls StartupService at once, and the history slider rebuilds
        // the shell's items so graphs take the new depth.
        return page;
    }

    private StackPanel BuildWidget()
    {
        // Snap Mode's getter and setter both negate FreeMove, so switch on means FreeMove false.
        var page = Page("Widget");

        // Placement first — it's what the user reaches for most. "Snap Mode" is FreeMove inverted.
        page.Children.Add(GroupCard("Placement",
            Toggle("Snap Mode", "When on, the widget snaps to and locks onto the nearest anchor point when moved — including the taskbar, docked clear of the tray. When off, it moves freely with no snapping or locking.",
                () => !S.Widget.FreeMove, v => { S.Widget.FreeMove = !v; Commit(); }),
            Toggle("Lock widget", "Prevent the widget from being dragged.",
                () => S.Widget.Locked, v => { S.Widget.Locked = v; Commit(); }),
            Combo("Layout", "Arrange metrics horizontally or vertically.",
                Enum.GetValues<WidgetLayout>(), () => S.Widget.Layout, v => { S.Widget.Layout = v; Commit(); })));

        // Presets sit above the slider; clicking one re-renders the page so the slider moves to
        // the chosen value.
        page.Children.Add(GroupCard("Size",
            ScalePresets(),
            SliderRow("Scale", "Resize the entire widget — text, icons, graphs, bars and spacing all scale together.", 0.6, 1.6,
                () => S.Widget.Scale, v => { S.Widget.Scale = v; Commit(); }, "0.00")));

        // The font list is fixed; a stored family not in it is shown as the first entry without
        // being written back until the user picks one.
        page.Children.Add(GroupCard("Appearance",
            Row("Theme", "Dark is Metric's primary theme. Light is a fully separate palette, not an inverted dark mode.", ThemeToggle()),
            Combo("Font", "Typeface used across the widget and panel.",
                new[] { "Segoe UI Variable Text", "Segoe UI", "Consolas", "Cascadia Code", "Cascadia Mono", "Arial", "Verdana" },
                () => S.Appearance.FontFamily, v => { S.Appearance.FontFamily = v; Commit(); }),
            SliderRow("Font size", "Base text size.", 9, 20, () => S.Appearance.FontSize, v => { S.Appearance.FontSize = v; Commit(); }, "0"),
            Combo("Font weight", "Text thickness.", Enum.GetValues<FontWeightOption>(), () => S.Appearance.FontWeight, v => { S.Appearance.FontWeight = v; Commit(); }),
            Toggle("Show icons", "Display an icon next to each metric.", () => S.Appearance.ShowIcons, v => { S.Appearance.ShowIcons = v; Commit(); }),
            Combo("Icon style", "Line or filled icon appearance.", Enum.GetValues<IconStyle>(),
                () => S.Appearance.IconStyle, v => { S.Appearance.IconStyle = v; Commit(); })));

        // Each toggle here only writes its flag and commits; the widget reacts through the
        // preview.
        page.Children.Add(GroupCard("Behavior",
            Toggle("Click opens panel", "Open the details panel when the widget is clicked.",
                () => S.Widget.ClickToOpenPanel, v => { S.Widget.ClickToOpenPanel = v; Commit(); }),
            Toggle("Overlay Mode", "When on, the widget floats above all other windows. When off, it sinks below every app window and is only visible on a clear desktop.",
                () => S.Widget.OverlayMode, v => { S.Widget.OverlayMode = v; Commit(); }),
            Toggle("Always on top", "Keep the widget above other windows (only applies when Overlay Mode is on).",
                () => S.Widget.AlwaysOnTop, v => { S.Widget.AlwaysOnTop = v; Commit(); }),
            Toggle("Smooth movement", "Ease the widget's movement — gliding to positions and snapping onto the taskbar — instead of jumping instantly.",
                () => S.Appearance.SmoothMovement, v => { S.Appearance.SmoothMovement = v; Commit(); })));

        return page;
    }

    // One-click scale picks — replaces dragging the slider for the common case. The slider stays for
    // exact values; this just gives the three sizes people actually want.
    private FrameworkElement ScalePresets()
    {
        // Right margin on each button spaces the three presets apart.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 6) };
        // Local helper that adds one preset button bound to a fixed scale value.
        void preset(string label, double value)
        {
            // MinWidth keeps the three labels the same width regardless of text length.
            var b = new Button { Content = label, Style = (Style)FindResource("GhostButton"), Margin = new Thickness(0, 0, 8, 0), MinWidth = 84 };
            // RenderPage is needed because the slider on this page was built with the old scale
            // and would otherwise keep showing it.
            b.Click += (_, _) => { S.Widget.Scale = value; Commit(); RenderPage(); };
            row.Children.Add(b);
        }
        // All three values lie inside the slider's 0.6 to 1.6 range.
        preset("Small", 0.8);
        preset("Medium", 1.0);
        preset("Large", 1.3);
        // Returned as a plain row, so GroupCard stacks it directly above the Scale slider.
        return row;
    }

    // A small sun/moon theme switcher — a fixed light/dark setting, not a smart auto-theme.
    private FrameworkElement ThemeToggle()
    {
        // The rounded track holds both segments; only the active one paints its own accent fill.
        var outer = new Border
        {
            CornerRadius = new CornerRadius(11),
            Background = (Brush)FindResource("Metric.Track"),
            BorderBrush = (Brush)FindResource("Metric.Border"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The two segments sit side by side inside the track.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // Sun = light, Moon = dark.
        row.Children.Add(ThemeSeg(ThemeMode.Light,
            "M12 3 V5 M12 19 V21 M3 12 H5 M19 12 H21 M5.6 5.6 L7 7 M17 17 L18.4 18.4 M18.4 5.6 L17 7 M7 17 L5.6 18.4 M12 8 A4 4 0 1 0 12.01 8", false));
        // The moon is drawn filled and the sun stroked, which the third argument selects.
        row.Children.Add(ThemeSeg(ThemeMode.Dark,
            "M20 13.5 A8 8 0 1 1 10.5 4 A6.2 6.2 0 0 0 20 13.5 Z", true));
        // The border wraps the row so both pills share one rounded outline.
        outer.Child = row;
        return outer;
    }

    /// <summary>
    /// Builds one segment of the theme switcher; whether it is drawn active is decided once, from
    /// the mode stored when the page is built.
    /// </summary>
    private Button ThemeSeg(ThemeMode mode, string glyphData, bool filled)
    {
        // Only the segment matching the stored ThemeMode gets the accent background and a white
        // glyph.
        var active = S.Appearance.ThemeMode == mode;
        // Inactive glyphs use the secondary text brush.
        var glyphBrush = active ? Brushes.White : (Brush)FindResource("Metric.TextSecondary");
        // Uniform stretch fits the path data into a 14 by 14 box whatever its coordinate range.
        var glyph = new Path { Data = Geometry.Parse(glyphData), Stretch = Stretch.Uniform, Width = 14, Height = 14 };
        // Filled glyphs take the brush as Fill; outline glyphs take it as a rounded 1.5-thick
        // stroke.
        if (filled) glyph.Fill = glyphBrush;
        else { glyph.Stroke = glyphBrush; glyph.StrokeThickness = 1.5; glyph.StrokeStartLineCap = PenLineCap.Round; glyph.StrokeEndLineCap = PenLineCap.Round; }

        // The pill is the whole visible button; it is transparent when this segment is not the
        // active mode.
        var pill = new Border
        {
            Width = 34, Height = 28, CornerRadius = new CornerRadius(8),
            Background = active ? (Brush)FindResource("Metric.Accent") : Brushes.Transparent,
            Child = glyph
        };
        // A bare template that only centers the content, so just the pill is drawn.
        var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
        // Centers the pill inside the button on both axes.
        contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);

        // The replacement template strips the default button chrome, so only the pill is drawn.
        var btn = new Button
        {
            Content = pill,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Template = new ControlTemplate(typeof(Button)) { VisualTree = contentPresenter }
        };
        // The mode is stored, resolved to a theme and applied before Commit, then the page is
        // rebuilt so the highlight moves to the clicked segment.
        btn.Click += (_, _) => { S.Appearance.ThemeMode = mode; _theme.Apply(ThemeService.Resolve(mode)); Commit(); RenderPage(); };
        return btn;
    }

    private StackPanel BuildMetrics()
    {
        // Categories with no configured metrics are skipped, so no empty cards appear.
        var page = Page("Metrics");
        page.Children.Add(Hint("Toggle metrics on or off and reorder them within their group. Enabled metrics appear on the widget in this order — or drag them right on the widget."));

        foreach (var category in Enum.GetValues<MetricCategory>())
        {
            // Filters by category and sorts by Order, the same grouping Reorder uses, so the row
            // order shown matches what the arrows swap.
            var metrics = S.Metrics.Where(m => m.Type.Category() == category).OrderBy(m => m.Order).ToList();
            if (metrics.Count == 0) continue;
            page.Children.Add(CategoryCard(category, metrics));
        }
        return page;
    }

    // Each metric category is its own card that collapses/expands: the header names the group, hints
    // how many of its metrics are turned on, and chevrons down to its metric list.
    private Border CategoryCard(MetricCategory category, List<MetricConfig> metrics)
    {
        // Uses the same Card style, margin and padding as GroupCard so both kinds of card line up.
        var card = new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(0, 0, 0, 14),
            Padding = new Thickness(18, 14, 18, 15)
        };
        var stack = new StackPanel();

        // Collapsed state is read once here; the click handler below toggles it based on this
        // captured value.
        var collapsed = _collapsedCategories.Contains(category);
        // Drives the "x/y enabled" caption; the On chip re-renders so this count stays current.
        var enabledCount = metrics.Count(m => m.Enabled);

        // Header — icon, name, "x/y enabled", and a chevron that reflects the collapsed state.
        var header = new Grid();
        // Three columns: icon, a star column for the titles, and the chevron pinned right.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Stroke uses the accent brush so the category icon matches the active theme.
        var icon = new System.Windows.Shapes.Path
        {
            Data = CategoryIcon.For(category), Width = 16, Height = 16, Stretch = Stretch.Uniform,
            Stroke = (Brush)FindResource("Metric.Accent"), StrokeThickness = 1.4,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
        };
        // Column 0 holds the icon.
        Grid.SetColumn(icon, 0); header.Children.Add(icon);

        // Name and caption are stacked vertically in the star column.
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The enum name is shown upper-cased as the card title.
        titles.Children.Add(new TextBlock { Text = category.ToString().ToUpperInvariant(), Style = (Style)FindResource("H2") });
        titles.Children.Add(new TextBlock { Text = $"{enabledCount}/{metrics.Count} enabled", Style = (Style)FindResource("Caption"), Margin = new Thickness(0, 1, 0, 0) });
        // Column 1 takes all remaining width.
        Grid.SetColumn(titles, 1); header.Children.Add(titles);

        // The right-pointing chevron marks a folded card, the down-pointing one an open card.
        var chevron = new TextBlock { Text = collapsed ? "▸" : "▾", FontSize = 14, Foreground = (Brush)FindResource("Metric.TextSecondary"), VerticalAlignment = VerticalAlignment.Center };
        // Column 2 keeps the chevron at the right edge.
        Grid.SetColumn(chevron, 2); header.Children.Add(chevron);

        // The transparent background makes the whole header row clickable, not just its text and
        // icon.
        var headerBtn = new Border { Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = header };
        // Toggling the set and rebuilding is how the card folds; the list below is created hidden
        // rather than removed.
        headerBtn.MouseLeftButtonUp += (_, _) => { if (collapsed) _collapsedCategories.Remove(category); else _collapsedCategories.Add(category); RenderPage(); };
        // The header is the first child of the card's stack.
        stack.Children.Add(headerBtn);

        // Collapsible metric list.
        var list = new StackPanel { Margin = new Thickness(0, 10, 0, 0), Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible };
        // Set false after the first row so separators go only between rows, never above the first.
        bool first = true;
        foreach (var cfg in metrics)
        {
            // Hairline between rows.
            if (!first) list.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("Metric.Border"), Margin = new Thickness(0, 8, 0, 8) });
            // From here on every row gets a separator above it.
            first = false;
            // Rows are added in the Order sequence computed by BuildMetrics.
            list.Children.Add(MetricRow(cfg));
        }
        // The list is added even when collapsed, only hidden.
        stack.Children.Add(list);

        // The stack becomes the card's single child.
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// One metric: name on the left, then chips and reorder arrows on the right, each writing
    /// straight to this MetricConfig.
    /// </summary>
    private FrameworkElement MetricRow(MetricConfig cfg)
    {
        // Two columns: the name takes the spare width, the chips size to their content.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The display name comes from the metric type, not from the config.
        var name = new TextBlock { Text = cfg.Type.DisplayName(), FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 0);
        row.Children.Add(name);

        // Chips are laid out left to right in a horizontal stack.
        var chips = new StackPanel { Orientation = Orientation.Horizontal };
        // Only the On chip re-renders, because it changes the card's enabled count.
        chips.Children.Add(SmallToggle("On", cfg.Enabled, v => { cfg.Enabled = v; Commit(); RenderPage(); }));
        chips.Children.Add(SmallToggle("Icon", cfg.ShowIcon, v => { cfg.ShowIcon = v; Commit(); }));
        // Text-valued metrics get no Graph chip, and only Percent metrics get a Bar chip.
        var hasGraph = cfg.Type.Unit() != MetricUnit.Text;
        var hasBar = cfg.Type.Unit() == MetricUnit.Percent;
        if (hasGraph) chips.Children.Add(SmallToggle("Graph", cfg.ShowGraph, v => { cfg.ShowGraph = v; Commit(); }));
        if (hasBar) chips.Children.Add(SmallToggle("Bar", cfg.ShowProgressBar, v => { cfg.ShowProgressBar = v; Commit(); }));
        // The arrows pass -1 for up and +1 for down into Reorder.
        chips.Children.Add(GhostBtn("▲", () => Reorder(cfg, -1)));
        chips.Children.Add(GhostBtn("▼", () => Reorder(cfg, 1)));
        Grid.SetColumn(chips, 1);
        row.Children.Add(chips);
        return row;
    }

    /// <summary>
    /// Reordering never moves a metric across categories; it swaps Order values with one neighbour.
    /// </summary>
    private void Reorder(MetricConfig cfg, int direction)
    {
        // Swap Order with the metric above/below inside the category.
        var sorted = S.Metrics.Where(m => m.Type.Category() == cfg.Type.Category()).OrderBy(m => m.Order).ToList();
        // Example: Orders [0, 1, 2], cfg at index 1 with direction -1 gives j = 0, so the first
        // two swap Order values to 1 and 0.
        var i = sorted.IndexOf(cfg);
        var j = i + direction;
        // At either end of the group the click does nothing.
        if (j < 0 || j >= sorted.Count) return;
        (sorted[i].Order, sorted[j].Order) = (sorted[j].Order, sorted[i].Order);
        // Rebuilds so the rows appear in their new order.
        Commit(); RenderPage();
    }

    private StackPanel BuildNotifications()
    {
        // Alerts, Timing and Data cards are stacked in this order.
        var page = Page("Notifications");
        page.Children.Add(GroupCard("Alerts",
            Toggle("Enable notifications", "Master switch for all alerts.", () => S.Notifications.Enabled, v => { S.Notifications.Enabled = v; Commit(); }),
            Toggle("High CPU", "Alert when CPU usage is sustained high.", () => S.Notifications.HighCpu, v => { S.Notifications.HighCpu = v; Commit(); }),
            Toggle("High GPU", "Alert when GPU usage is sustained high.", () => S.Notifications.HighGpu, v => { S.Notifications.HighGpu = v; Commit(); }),
            Toggle("High temperature", "Alert when CPU/GPU temperatures are high.", () => S.Notifications.HighTemperature, v => { S.Notifications.HighTemperature = v; Commit(); }),
            Toggle("Low memory", "Alert when memory is nearly exhausted.", () => S.Notifications.LowMemory, v => { S.Notifications.LowMemory = v; Commit(); }),
            Toggle("Disk almost full", "Alert when the system drive is nearly full.", () => S.Notifications.DiskAlmostFull, v => { S.Notifications.DiskAlmostFull = v; Commit(); })));
        // The cooldown is stored as whole seconds, so the cast truncates: 123.7 becomes 123.
        page.Children.Add(GroupCard("Timing",
            SliderRow("Cooldown (seconds)", "Minimum time between repeat alerts.", 10, 600,
                () => S.Notifications.CooldownSeconds, v => { S.Notifications.CooldownSeconds = (int)v; Commit(); }, "0")));
        // The note shows the assembly version and the settings path read when the page is built.
        page.Children.Add(GroupCard("Data",
            LeftButtons(GhostActionBtn("Open settings folder", () => OpenFolder(_settings.Directory))),
            CardNote($"Metric v{typeof(App).Assembly.GetName().Version}\nSettings stored in {_settings.Directory}")));
        return page;
    }

    // ---- Row builders ------------------------------------------------------
    // Group header on top, label on the left, control aligned to the right edge.

    private StackPanel Page(string title)
    {
        // Plain vertical stack that the page builders append their cards to.
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("H1"), Margin = new Thickness(0, 0, 0, 14) });
        return panel;
    }

    /// <summary>
    /// Shared card shell: an eyebrow title over the rows in the order given.
    /// </summary>
    private Border GroupCard(string title, params FrameworkElement[] rows)
    {
        var card = new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(0, 0, 0, 14),
            Padding = new Thickness(18, 14, 18, 15)
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, Style = (Style)FindResource("Eyebrow"), Margin = new Thickness(0, 0, 0, 4) });
        // Null rows are skipped, so a builder can pass null for a row it wants left out.
        foreach (var row in rows) if (row != null)
            stack.Children.Add(row);
        card.Child = stack;
        return card;
    }

    /// <summary>
    /// Wrapped caption text for explanations inside a card.
    /// </summary>
    private TextBlock CardNote(string text) => new()
    {
        Text = text,
        Style = (Style)FindResource("Caption"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 8)
    };

    /// <summary>
    /// Buttons are laid out left to right with their own right margins.
    /// </summary>
    private FrameworkElement LeftButtons(params Button[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 2) };
        foreach (var b in buttons) panel.Children.Add(b);
        return panel;
    }

    /// <summary>
    /// Like CardNote but with more vertical space, used above the category cards.
    /// </summary>
    private TextBlock Hint(string text) => new()
    {
        Text = text,
        Style = (Style)FindResource("Caption"),
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 12)
    };

    /// <summary>
    /// The tooltip sits on the whole grid, so hovering the label or the control shows it.
    /// </summary>
    private FrameworkElement Row(string label, string tooltip, FrameworkElement control)
    {
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 6), ToolTip = tooltip };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var labelBlock = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(labelBlock, 0);
        // Alignment is forced on the passed control so every row's control hugs the right edge.
        control.VerticalAlignment = VerticalAlignment.Center;
        control.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(control, 1);
        grid.Children.Add(labelBlock);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>
    /// Wraps a Switch-style checkbox in a labelled row.
    /// </summary>
    private FrameworkElement Toggle(string label, string tooltip, Func<bool> get, Action<bool> set)
    {
        // IsChecked is set before the handlers are attached, so building the row does not call
        // set.
        var cb = new CheckBox { Style = (Style)FindResource("Switch"), IsChecked = get() };
        cb.Checked += (_, _) => set(true);
        cb.Unchecked += (_, _) => set(false);
        return Row(label, tooltip, cb);
    }

    /// <summary>
    /// Labelled slider with a live readout formatted by the given format string, such as "0.00"
    /// showing 1.30.
    /// </summary>
    private FrameworkElement SliderRow(string label, string tooltip, double min, double max, Func<double> get, Action<double> set, string format)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        var value = new TextBlock { MinWidth = 46, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        // A stored value outside the range is clamped for display only; example: 700 with max 600
        // shows 600.
        var slider = new Slider { Minimum = min, Maximum = max, Value = Math.Clamp(get(), min, max), Width = 200, VerticalAlignment = VerticalAlignment.Center };
        // The readout is filled in before the handler exists, so it shows the starting value.
        value.Text = slider.Value.ToString(format);
        // Every drag step updates the readout and calls set, which is why Commit debounces the
        // save.
        slider.ValueChanged += (_, e) => { value.Text = e.NewValue.ToString(format); set(e.NewValue); };
        stack.Children.Add(value);
        stack.Children.Add(slider);
        return Row(label, tooltip, stack);
    }

    /// <summary>
    /// Items are the values themselves, so they display via ToString and come back typed in
    /// SelectedItem.
    /// </summary>
    private FrameworkElement Combo<T>(string label, string tooltip, IEnumerable<T> values, Func<T> get, Action<T> set)
    {
        var combo = new ComboBox { Width = 200 };
        var list = values.ToList();
        foreach (var v in list) combo.Items.Add(v);
        // For enum types a missing match yields default(T), which is selected only if that value
        // is among the items.
        combo.SelectedItem = list.FirstOrDefault(v => EqualityComparer<T>.Default.Equals(v, get()));
        // When nothing matched, the first item is shown; the handler is not attached yet, so the
        // stored value is left unchanged.
        if (combo.SelectedItem == null && combo.Items.Count > 0) combo.SelectedIndex = 0;
        // The type check also filters out a null selection.
        combo.SelectionChanged += (_, _) => { if (combo.SelectedItem is T v) set(v); };
        return Row(label, tooltip, combo);
    }

    /// <summary>
    /// Compact chip toggle; the initial value is set before the handlers, so construction writes
    /// nothing.
    /// </summary>
    private CheckBox SmallToggle(string label, bool value, Action<bool> set)
    {
        var cb = new CheckBox { Content = label, IsChecked = value, Style = (Style)FindResource("ChipToggle"), VerticalAlignment = VerticalAlignment.Center };
        cb.Checked += (_, _) => set(true);
        cb.Unchecked += (_, _) => set(false);
        return cb;
    }

    /// <summary>
    /// Small ghost button used for the reorder arrows.
    /// </summary>
    private Button GhostBtn(string content, Action onClick)
    {
        var b = new Button { Content = content, Style = (Style)FindResource("GhostButton"), Margin = new Thickness(3, 0, 0, 0), Padding = new Thickness(8, 4, 8, 4) };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Full-size ghost button for page actions, spaced by a right margin.
    /// </summary>
    private Button GhostActionBtn(string content, Action onClick)
    {
        var b = new Button { Content = content, Style = (Style)FindResource("GhostButton"), Margin = new Thickness(0, 0, 8, 0) };
        b.Click += (_, _) => onClick();
        return b;
    }

    private void ResetDefaults()
    {
        // List everything that will be lost before the user confirms.
        if (MessageBox.Show(
                "Reset all settings to defaults?\n\nThis restores the widget's position, size, layout, scale, " +
                "metric order, enabled metrics, fonts, icons and every other preference to a fresh install. This cannot be undone.",
                "Metric", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        // Replace only the nested sub-blobs — never AppSettings itself, since SettingsService.Current
        // returns this very reference and every page reads through it.
        var def = AppSettings.CreateDefault();
        // Every sub-object, including the metric list, is replaced with the freshly built defaults
        // in one Update.
        _settings.Update(s =>
        {
            s.SchemaVersion = def.SchemaVersion;
            s.General       = def.General;
            s.Appearance    = def.Appearance;
            s.Widget        = def.Widget;
            s.Notifications = def.Notifications;
            s.Network       = def.Network;
            s.Metrics       = def.Metrics;
        });
        // The sign-in registration is re-synced with the restored default.
        StartupService.SetEnabled(S.General.LaunchWithWindows);
        // The shell is rebuilt because the history length and metric list may have changed.
        _shell.BuildItems();
        _settings.Preview();          // repaint immediately; defaults are authoritative, no debounce
        // Rebuilds the open page so its controls show the defaults.
        RenderPage();
    }

    private static void OpenFolder(string path)
    {
        // The path is quoted so folders containing spaces open correctly; any failure is only
        // logged.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true }); }
        catch (Exception ex) { Log.Debug($"Open folder failed: {ex.Message}"); }
    }
}
