/*
 * Shows a popup panel that mirrors the shell view model's live monitoring state. The header text
 * is data-bound, while metric rows, per-core bars and the subsystem health list are built in code.
 * Rows are built once when the window loads, from the shell's popup items and latest snapshot.
 * After that, each SnapshotApplied event pushes sparkline history, per-core fractions, score
 * colours and a rebuilt health list into those elements. ShowNear positions and shows the window
 * with an optional entrance animation, losing focus hides it, and closing unhooks both service
 * events.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Metric.Core.Configuration;
using Metric.Core.Monitoring;
using Metric.Core.Theming;
using Metric.Interop;
using Metric.UI.Controls;
using Metric.UI.ViewModels;

namespace Metric.UI.Windows
{
    /// <summary>
    /// Popup with the performance score and health rating, compact metric rows with sparklines, per-core bars
    /// and a subsystem health list. Hidden when it loses focus.
    /// All data comes from the shared <see cref="ShellViewModel"/>'s live state.
    /// </summary>
    public partial class PopupWindow : Window
    {
        private readonly ShellViewModel _shell;
        private readonly SettingsService _settings;
        private readonly ThemeService _theme;
        private readonly MonitoringService _monitor;
        private const double DefaultWidth = 400d;
        private const double DefaultHeight = 560d;
        /// <summary>
        /// Each built metric row paired with its sparkline, so OnSnapshot can refresh history
        /// without searching the visual tree. BuildRow always supplies a sparkline, and a null one
        /// is skipped.
        /// </summary>
        private readonly List<(MetricItemViewModel Row, Sparkline? Spark)> _rows = new List<(MetricItemViewModel, Sparkline?)>();
        /// <summary>
        /// One bar per core, in snapshot order; bar i is fed PerCoreUsage[i].
        /// </summary>
        private readonly List<ProgressPill> _coreBars = new List<ProgressPill>();

        public PopupWindow(ShellViewModel shell, SettingsService settings, ThemeService theme, MonitoringService monitor)
        {
            _shell = shell;
            _settings = settings;
            _theme = theme;
            _monitor = monitor;
            // Must run before BindHeader and the handlers touch the named XAML elements.
            InitializeComponent();

            Width = DefaultWidth;
            Height = DefaultHeight;
            // The bindings in BindHeader carry only a path, so they resolve against this
            // DataContext.
            DataContext = shell;
            BindHeader();

            // Subscribed before loading. A snapshot arriving before load finds no rows or core
            // bars yet, so it only updates the score visuals and the health list.
            _shell.SnapshotApplied += OnSnapshot;
            _theme.ThemeChanged += OnThemeChanged;
            // Rows are built on Loaded, and OnSnapshot then fills them at once instead of waiting
            // for the next snapshot.
            Loaded += (_, _) => { WindowEffects.Apply(this, _theme.Current); BuildRows(); OnSnapshot(); };
            Deactivated += (_, _) => Hide(); // hide on focus loss
        }

        /// <summary>
        /// Before load, the Loaded handler applies the current theme, so effects are only
        /// re-applied here once the window is loaded.
        /// </summary>
        private void OnThemeChanged(ColorTheme theme) { if (IsLoaded) { WindowEffects.Apply(this, theme); } }

        private void BindHeader()
        {
            ScoreValue.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ShellViewModel.PerformanceScore)));
            HealthText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ShellViewModel.HealthRating)));
            HardwareText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ShellViewModel.HardwareSummary)));
        }

        private void BuildRows()
        {
            MetricList.Children.Clear();
            _rows.Clear();
            // A header is emitted whenever an item's category differs from the previous item's, so
            // a category that appears again later in the list gets a second header.
            MetricCategory? lastCat = null;
            foreach (var vm in _shell.PopupItems)
            {
                if (vm.Category != lastCat)
                {
                    lastCat = vm.Category;
                    var header = new TextBlock
                    {
                        Text = vm.Category.ToString().ToUpperInvariant(),
                        Style = (Style)FindResource("Eyebrow"),
                        Margin = new Thickness(4, MetricList.Children.Count == 0 ? 2 : 12, 0, 5),
                    };
                    MetricList.Children.Add(header);
                }
                MetricList.Children.Add(BuildRow(vm));
            }
            BuildPerCore();
            BuildHealthList();
        }

        /// <summary>Per-core utilisation — one slim bar per core reported in the latest snapshot.</summary>
        private void BuildPerCore()
        {
            _coreBars.Clear();
            var snap = _shell.Latest;
            // The core count is fixed at build time from the latest snapshot. With no snapshot or
            // an empty list, the section is left out and OnSnapshot has no bars to update.
            if (snap == null || snap.PerCoreUsage.Count == 0) return;

            MetricList.Children.Add(new TextBlock { Text = "PER-CORE", Style = (Style)FindResource("Eyebrow"), Margin = new Thickness(4, 12, 0, 6) });

            var track = (Brush)FindResource("Metric.Track");
            var accent = (Brush)FindResource("Metric.Accent");
            // Four columns, so 8 cores lay out as two rows of four.
            var grid = new UniformGrid { Columns = 4, Margin = new Thickness(2, 0, 2, 4) };
            for (int i = 0; i < snap.PerCoreUsage.Count; i++)
            {
                var pill = new ProgressPill { Height = 6, Margin = new Thickness(3, 4, 3, 4), Fill = accent, Track = track };
                _coreBars.Add(pill); grid.Children.Add(pill);
            }
            MetricList.Children.Add(grid);
        }

        private Border BuildRow(MetricItemViewModel vm)
        {
            var numFont = (FontFamily)FindResource("Metric.NumericFont");
            var track = (Brush)FindResource("Metric.Track");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Left: name + progress bar (for percentage metrics)
            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(new TextBlock { Text = vm.FullName, FontSize = 12.5 });
            // Only percentage metrics get a progress bar. Its Fraction and Brush come from the
            // row's view model through Source, not from the window's DataContext.
            if (vm.Type.Unit() == MetricUnit.Percent)
            {
                var bar = new ProgressPill
                {
                    Height = 5, Margin = new Thickness(0, 7, 14, 0), HorizontalAlignment = HorizontalAlignment.Stretch, Track = track,
                };
                bar.SetBinding(ProgressPill.FractionProperty, new System.Windows.Data.Binding(nameof(MetricItemViewModel.Fraction)) { Source = vm });
                bar.SetBinding(ProgressPill.FillProperty, new System.Windows.Data.Binding(nameof(MetricItemViewModel.Brush)) { Source = vm });
                left.Children.Add(bar);
            }
            Grid.SetColumn(left, 0);
            grid.Children.Add(left);

            // Right: sparkline + value
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var spark = new Sparkline { Width = 62, Height = 24, Margin = new Thickness(0, 0, 12, 0), StrokeThickness = 1.5, VerticalAlignment = VerticalAlignment.Center };
            spark.SetBinding(Sparkline.StrokeProperty, new System.Windows.Data.Binding(nameof(MetricItemViewModel.Brush)) { Source = vm });
            right.Children.Add(spark);

            var value = new TextBlock
            {
                FontFamily = numFont, FontSize = 15, FontWeight = FontWeights.SemiBold,
                MinWidth = 66, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            };
            value.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(MetricItemViewModel.ValueText)) { Source = vm });
            value.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(MetricItemViewModel.Brush)) { Source = vm });
            right.Children.Add(value);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            _rows.Add((vm, spark));

            return new Border
            {
                Child = grid, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(7), Background = Brushes.Transparent,
            };
        }

        private void BuildHealthList()
        {
            HealthList.Children.Clear();

            var muted = (Brush)FindResource("Metric.TextSecondary");
            foreach (var sub in _shell.Health)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                row.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = RatingBrush(sub.Rating), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
                row.Children.Add(new TextBlock { Text = sub.Name, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, MinWidth = 62 });
                row.Children.Add(new TextBlock { Text = sub.Rating.ToString(), FontSize = 11.5, Foreground = muted, VerticalAlignment = VerticalAlignment.Center });
                HealthList.Children.Add(row);
            }
        }

        private void OnSnapshot()
        {
            foreach (var (vm, spark) in _rows)
            {
                if (spark is null) { continue; }
                bool pct = vm.Type.Unit() == MetricUnit.Percent;
                // Percentage metrics are drawn on a fixed 0–100 scale; other units pass null
                // bounds.
                spark.SetData(vm.HistoryBuffer, vm.HistoryCount, pct ? 0 : (double?)null, pct ? 100 : (double?)null);
                // A new fill brush is made for every row on every snapshot.
                spark.Fill = SoftFill(vm.Color);
            }

            // Per-core bars (if shown).
            var cores = _shell.Latest?.PerCoreUsage;
            if (cores != null)
            {
                // Bounded by both counts. If the snapshot reports more cores than bars were built,
                // the extra cores are not shown, and any surplus bars keep their last value.
                for (int i = 0; i < _coreBars.Count && i < cores.Count; i++)
                {
                    // Usage is a percentage: 73 becomes 0.73, and values outside 0–100 clamp to 0
                    // or 1.
                    _coreBars[i].Fraction = System.Math.Clamp(cores[i] / 100.0, 0, 1);
                }
            }

            UpdateScoreVisuals();
            // The health list is cleared and rebuilt on every snapshot, not updated in place.
            BuildHealthList();
        }

        private void UpdateScoreVisuals()
        {
            // The rating arrives as text. A string that does not parse falls back to
            // default(HealthRating), which then goes through the same RatingBrush switch.
            var rating = System.Enum.TryParse<HealthRating>(_shell.HealthRating, out var r) ? r : default;
            var brush = RatingBrush(rating);
            ScoreValue.Foreground = brush;
            HealthText.Foreground = brush;
            ScoreGauge.Fill = brush;
            // A score of 87 fills 0.87 of the gauge, and 120 fills all of it.
            ScoreGauge.Fraction = System.Math.Clamp(_shell.PerformanceScore / 100.0, 0, 1);
            StatusDot.Fill = brush;

            // The glow colour can only be read from a solid brush; any other brush type leaves the
            // glow unchanged.
            if (StatusGlow != null && brush is SolidColorBrush solid)
            {
                StatusGlow.Color = solid.Color;
            }
        }

        /// <summary>
        /// Fair and Poor map to the warning and critical brushes; every other rating uses the
        /// accent brush.
        /// </summary>
        private Brush RatingBrush(HealthRating rating) => rating switch
        {
            HealthRating.Fair => (Brush)FindResource("Metric.Warning"),
            HealthRating.Poor => (Brush)FindResource("Metric.Critical"),
            _ => (Brush)FindResource("Metric.Accent"),
        };

        private static Brush SoftFill(Color c)
        {
            // Alpha 38 of 255 is about 15 % opacity of the metric colour; Freeze makes the brush
            // immutable.
            var brush = new SolidColorBrush(Color.FromArgb(38, c.R, c.G, c.B));
            brush.Freeze();
            return brush;
        }

        /// <summary>Positions the popup above the anchor window (right-aligned), or at the work area's bottom-right corner, then shows it.</summary>
        public void ShowNear(Window anchor)
        {
            // SystemParameters.WorkArea is the primary display's work area.
            var work = SystemParameters.WorkArea;
            if (anchor != null && anchor.IsVisible)
            {
                // Right edges are aligned, then clamped into the work area with 8-pixel margins.
                // For a work area of 0–1920 and an anchor at 1500 with width 300: 1800 − 400 =
                // 1400, which is inside [8, 1512]. Width is used because this window may not be
                // laid out yet.
                Left = System.Math.Clamp(anchor.Left + anchor.ActualWidth - Width, work.Left + 8, work.Right - Width - 8);
                Top = anchor.Top - Height - 8;
                // If there is no room above, the popup goes 8 pixels below the anchor instead. For
                // example, an anchor Top of 300 gives 300 − 560 − 8 = −268, which triggers this.
                if (Top < work.Top + 8) { Top = anchor.Top + anchor.ActualHeight + 8; }
            }
            else
            {
                // Without a visible anchor, the popup sits 16 pixels in from the work area's
                // bottom-right corner.
                Left = work.Right - Width - 16;
                Top = work.Bottom - Height - 16;
            }

            Show();
            // Activate gives the popup focus, so the Deactivated handler hides it when focus moves
            // elsewhere.
            Activate();
            AnimateIn();
        }

        /// <summary>Fade and rise on open, when animations are enabled.</summary>
        private void AnimateIn()
        {
            if (!_settings.Current.Appearance.EnableAnimations || Content is not FrameworkElement content) { return; }
            // The base 160 ms is divided by the speed, so 2.0 gives 80 ms. Speeds below 0.25 count
            // as 0.25, which caps the duration at 640 ms.
            var duration = System.TimeSpan.FromMilliseconds(160 / System.Math.Max(0.25, _settings.Current.Appearance.AnimationSpeed));
            content.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, duration));
            var rise = new TranslateTransform(0, 10);
            // A fresh transform is assigned on every open, replacing the one from the previous
            // open.
            content.RenderTransform = rise;
            rise.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, duration) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Unsubscribing stops the shell and theme service from calling into, and holding
            // references to, the closed window.
            _shell.SnapshotApplied -= OnSnapshot;
            _theme.ThemeChanged -= OnThemeChanged;
            base.OnClosed(e);
        }
    }
}
