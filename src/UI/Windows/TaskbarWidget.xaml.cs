/*
 * Hosts a strip of metric badges built from the shell's taskbar items and keeps the window either
 * over the taskbar, at a work-area anchor, or at a free position. Badges are rebuilt when the item
 * collection or appearance changes, and their graphs refresh on every applied snapshot. Mouse
 * down, move and up form a drag that starts after a small threshold, snaps to the taskbar band or
 * clamps to the work area, blurs with speed, and on release stores the new placement and saves
 * settings. Every placement goes through MoveTo, which either sets Left/Top at once or eases there
 * on a render-priority timer. Window coordinates are DIPs, while taskbar rects, work areas and the
 * cursor are device pixels, converted with the per-axis factors from Dpi().
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Metric.Core.Configuration;
using Metric.Core.Theming;
using Metric.Interop;
using Metric.UI.Controls;
using Metric.UI.ViewModels;

namespace Metric.UI.Windows;

public partial class TaskbarWidget : Window
{
    /// <summary>
    /// Freezing makes the brush unmodifiable, so the single static instance can be shared by every
    /// widget.
    /// </summary>
    private static SolidColorBrush MakeFrozen(System.Windows.Media.Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }

    private readonly ShellViewModel _shell;
    private readonly SettingsService _settings;
    private readonly ThemeService _theme;
    private readonly System.Windows.Threading.DispatcherTimer _repositionTimer;
    private bool _firstFrameShown;
    private static readonly SolidColorBrush HitTestBackground = MakeFrozen(System.Windows.Media.Color.FromArgb(0x01, 0, 0, 0));

    /// <summary>
    /// One instance is installed as Root.Effect in ApplyAppearance; only its Radius changes
    /// afterwards, set by UpdateMotionBlur during a drag and reset to 0 by ClearMotionBlur.
    /// </summary>
    private readonly BlurEffect _motionBlur = new()
    {
        Radius = 0,
        KernelType = KernelType.Gaussian,
        RenderingBias = RenderingBias.Performance,
    };

    /// <summary>
    /// Invoked from OnMouseUp only when the press did not turn into a drag and ClickToOpenPanel is
    /// set.
    /// </summary>
    public Action? WidgetClicked { get; set; }

    private nint Hwnd => new System.Windows.Interop.WindowInteropHelper(this).Handle;
    /// <summary>
    /// Read through _settings.Current on every access rather than cached.
    /// </summary>
    private WidgetSettings W => _settings.Current.Widget;
    private bool SmoothMovement => _settings.Current.Appearance.SmoothMovement;

    public TaskbarWidget(ShellViewModel shell, SettingsService settings, ThemeService theme)
    {
        _shell = shell;
        _settings = settings;
        _theme = theme;
        InitializeComponent();

        WindowStartupLocation = WindowStartupLocation.Manual;
        // Fully invisible until the first frame is laid out and positioned over
        // the taskbar, so the window never flashes at a stale location on
        // startup or hot-reload.
        Opacity = 0;

        // Both subscriptions are removed again in OnClosed.
        _shell.TaskbarItems.CollectionChanged += OnTaskbarItemsChanged;
        _shell.SnapshotApplied += OnSnapshotApplied;

        // Near-transparent background keeps the whole strip hit-testable.
        Root.Background = HitTestBackground;
        // MouseLeave keeps the hover background while dragging; OnMouseUp restores the hit-test
        // background if the pointer ended up outside.
        MouseEnter += (_, _) => Root.Background = (Brush)FindResource("Metric.Hover");
        MouseLeave += (_, _) => { if (!_dragging) Root.Background = HitTestBackground; };

        MouseLeftButtonDown += OnMouseDown;
        MouseMove += OnMouseMove;
        MouseLeftButtonUp += OnMouseUp;

        // Order matters: ApplyAppearance and RebuildBadges return early until IsLoaded, so badges
        // are built here, then Reposition measures the window with them in place, and only then is
        // it made visible.
        Loaded += (_, _) =>
        {
            Interop.WindowEffects.MakeOverlay(this, below: false);
            ApplyAppearance();
            Reposition(false);
            RevealFirstFrame();
        };

        // Ticks about every 8 ms at render priority; it runs only between MoveTo starting an
        // animation and StopAnim.
        _animTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(8),
        };
        _animTimer.Tick += OnAnimTick;

        _repositionTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(3),
        };
        // Skipped while the user presses, drags or hovers, so a periodic re-placement never moves
        // the strip out from under the pointer.
        _repositionTimer.Tick += (_, _) =>
        {
            if (!_dragging && !_mouseDown && !IsMouseOver)
                Reposition(false);
        };
        _repositionTimer.Start();
    }

    private void RevealFirstFrame()
    {
        // Guards the one-time reveal; Opacity is not changed anywhere else here.
        if (_firstFrameShown) return;
        _firstFrameShown = true;
        Opacity = 1;
    }

    public void ApplyAppearance()
    {
        // Calls before load are no-ops; the Loaded handler applies the appearance once the window
        // exists.
        if (!IsLoaded) return;
        // Out-of-range settings are pinned, e.g. a Scale of 3 renders at 2 and 0.3 at 0.5.
        double scale = Math.Clamp(W.Scale, 0.5, 2.0);
        ItemsHost.LayoutTransform = scale == 1 ? Transform.Identity : new ScaleTransform(scale, scale);
        ItemsHost.Orientation = W.Layout == WidgetLayout.Vertical
            ? Orientation.Vertical : Orientation.Horizontal;

        // Margin stays zero; the padding scales with the widget.
        Root.Margin = new Thickness(0);
        // At scale 1.5 the padding becomes 9 DIP horizontally and 4.5 DIP vertically.
        Root.Padding = new Thickness(6 * scale, 3 * scale, 6 * scale, 3 * scale);

        // Motion blur is driven while dragging; its radius is zero at rest.
        Root.Effect = _motionBlur;

        // Topmost is set only when both overlay mode and always-on-top are enabled.
        Topmost = W.OverlayMode && W.AlwaysOnTop;
        Cursor = W.Locked ? System.Windows.Input.Cursors.Arrow : System.Windows.Input.Cursors.SizeAll;

        RebuildBadges();
    }

    // ---------------------------------------------------------------------
    // Badges
    // ---------------------------------------------------------------------

    private readonly List<MetricBadge> _badges = new();

    private void OnTaskbarItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RebuildBadges();

    /// <summary>
    /// Rebuilds every child from scratch, interleaving spacers, so n items give 2n−1 children while
    /// _badges holds exactly n.
    /// </summary>
    private void RebuildBadges()
    {
        if (!IsLoaded) return;
        ItemsHost.Children.Clear();
        _badges.Clear();
        var app = _settings.Current.Appearance;
        bool vertical = W.Layout == WidgetLayout.Vertical;

        bool first = true;
        foreach (var item in _shell.TaskbarItems)
        {
            // Spacer between consecutive badges.
            if (!first)
            {
                // Vertical spacers use 60% of the spacing, e.g. ItemSpacing 10 gives a 6-DIP gap;
                // horizontal ones use the full value.
                ItemsHost.Children.Add(vertical
                    ? new Border { Height = app.ItemSpacing * 0.6 }
                    : new Border { Width = app.ItemSpacing });
            }
            first = false;
            var badge = new MetricBadge(item, app)
            {
                HorizontalAlignment = vertical ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            };
            _badges.Add(badge);
            ItemsHost.Children.Add(badge);
        }

        // Refreshes graphs right away so new badges show history without waiting for the next
        // snapshot.
        OnSnapshotApplied();
    }

    private void OnSnapshotApplied()
    {
        foreach (var b in _badges) b.RefreshGraph();
    }

    // ---------------------------------------------------------------------
    // Dragging
    // ---------------------------------------------------------------------

    private bool _mouseDown;
    private bool _dragging;
    private System.Drawing.Point _dragStartCursor;
    private double _dragStartLeft;
    private double _dragStartTop;
    private DateTime _lastMoveTime;
    private double _lastMoveX;
    private double _lastMoveY;

    /// <summary>Device pixels per DIP on each axis.</summary>
    private (double, double) Dpi()
    {
        // TransformToDevice's M11/M22 are the device pixels per DIP, e.g. 1.5 at 150% scaling;
        // GetDpi is the fallback when the window has no presentation source yet.
        var target = PresentationSource.FromVisual(this)?.CompositionTarget;
        if (target != null)
            return (target.TransformToDevice.M11, target.TransformToDevice.M22);
        var dpi = VisualTreeHelper.GetDpi(this);
        return (dpi.DpiScaleX, dpi.DpiScaleY);
    }

    // Left/Top, with an unset (NaN) position treated as 0.
    private double L => double.IsNaN(Left) ? 0 : Left;
    private double T => double.IsNaN(Top) ? 0 : Top;

    /// <summary>
    /// Example at factor 1.5: a box at 100 DIP is queried at 150 px, and the returned pixel rect is
    /// divided back into DIPs.
    /// </summary>
    private Rect CurrentWorkAreaDip(double dipX, double dipY, double xDip, double yDip, double wDip, double hDip)
    {
        // WorkAreaFor takes device pixels; convert DIP rect for the current
        // drag position to pixels, then back.
        var pxRect = WidgetPlacement.WorkAreaForPx(xDip * dipX, yDip * dipY, wDip * dipX, hDip * dipY);
        return new Rect(pxRect.Left / dipX, pxRect.Top / dipY, pxRect.Width / dipX, pxRect.Height / dipY);
    }

    /// <summary>
    /// The start cursor is kept in screen pixels and the start window position in DIPs; OnMouseMove
    /// divides the pixel delta by the DPI factor. The move-tracking baseline is reset so the first
    /// blur sample measures from here.
    /// </summary>
    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        _mouseDown = true;
        _dragging = false;
        _dragStartCursor = System.Windows.Forms.Cursor.Position;
        _dragStartLeft = L;
        _dragStartTop = T;
        _lastMoveTime = DateTime.UtcNow;
        _lastMoveX = L;
        _lastMoveY = T;
        // Capturing keeps move and up events arriving while the cursor is outside the window.
        CaptureMouse();
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        // A locked widget never starts a drag, so its release is handled as a click.
        if (!_mouseDown || W.Locked) return;
        var p = System.Windows.Forms.Cursor.Position;
        int dx = p.X - _dragStartCursor.X;
        int dy = p.Y - _dragStartCursor.Y;
        // The threshold is a Manhattan distance in pixels and applies only before the drag starts;
        // e.g. dx 2, dy 1 totals 3 and is ignored.
        if (!_dragging && Math.Abs(dx) + Math.Abs(dy) < 4) return;
        _dragging = true;

        // Cancel any animation in flight
        StopAnim();

        var (dipX, dipY) = Dpi();
        double w = ActualWidth, h = ActualHeight;
        // A 30-pixel cursor move at factor 1.5 shifts the window 20 DIP.
        double nx = _dragStartLeft + dx / dipX;
        double ny = _dragStartTop + dy / dipY;

        // Snapping to the taskbar band wins over the work-area clamp whenever the box overlaps the
        // taskbar.
        if (TryTaskbarBand(dipX, dipY, nx, ny, w, h, out double sx, out double sy))
        {
            nx = sx; ny = sy;
        }
        else
        {
            var work = CurrentWorkAreaDip(dipX, dipY, nx, ny, w, h);
            // Clamp only the strip box to the current work area. Clamping
            // Left/Width to a narrow monitor width would bind layout and
            // force the widget back toward its anchor (snap-back).
            var (cx, cy) = WidgetPlacement.Clamp(nx, ny, w, h, work);
            nx = cx; ny = cy;
        }

        // Clamped to the current work area above, not snapped to an anchor.
        Left = nx; Top = ny;
        UpdateMotionBlur(nx, ny);
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Read before the flags are cleared, because it decides between finishing a drag and
        // treating the press as a click.
        bool dragged = _dragging;
        _mouseDown = false;
        _dragging = false;
        ClearMotionBlur();
        if (IsMouseCaptured) ReleaseMouseCapture();
        if (!IsMouseOver) Root.Background = HitTestBackground;

        if (dragged)
        {
            FinishDrag();
        }
        else if (W.ClickToOpenPanel)
        {
            WidgetClicked?.Invoke();
        }
    }

    /// <summary>
    /// Settles the drop: free mode stores the exact (snapped or clamped) position, anchored mode
    /// picks either the taskbar slot or the nearest work-area anchor, and both persist through
    /// Save.
    /// </summary>
    private void FinishDrag()
    {
        var (dipX, dipY) = Dpi();
        double w = ActualWidth, h = ActualHeight;

        // Work area at the drop position; a drop over the taskbar pins the
        // widget there, otherwise it settles in the work area.
        var work = CurrentWorkAreaDip(dipX, dipY, L, T, w, h);

        if (W.FreeMove)
        {
            double fx = L, fy = T;

            // On false TryTaskbarBand returns the inputs unchanged, so the clamp works on the
            // dropped position.
            if (!TryTaskbarBand(dipX, dipY, fx, fy, w, h, out fx, out fy))
            {
                var (cx, cy) = WidgetPlacement.Clamp(fx, fy, w, h, work);
                fx = cx; fy = cy;
            }

            W.FreeX = fx;
            W.FreeY = fy;
            // Only animates when the snap or clamp moved the widget more than 0.5 DIP from where
            // it was dropped.
            MoveTo(fx, fy, SmoothMovement && (Math.Abs(fx - L) + Math.Abs(fy - T)) > 0.5);
        }
        else
        {
            if (TryTaskbarBand(dipX, dipY, L, T, w, h, out _, out _))
            {
                W.Position = WidgetPosition.Taskbar;
                var tb = TaskbarHelper.GetTaskbar();
                double tbW = w * dipX, tbH = h * dipY;
                // ComputeTaskbarRect is given the widget size in device pixels and its result is
                // divided back into DIPs.
                var cell = TaskbarHelper.ComputeTaskbarRect(tb, tbW, tbH);
                MoveTo(cell.Left / dipX, cell.Top / dipY, SmoothMovement);
            }
            else
            {
                // The chosen anchor is stored in settings so later Reposition calls place the
                // widget there.
                var anchor = WidgetPlacement.NearestAnchor(L, T, work, w, h);
                W.Position = anchor;
                var (x, y) = WidgetPlacement.Anchor(anchor, work, w, h);
                MoveTo(x, y, SmoothMovement);
            }
        }

        _settings.Save();
    }

    /// True when the widget box overlaps Windows' taskbar. The snapped
    /// position centers the widget across the taskbar's thickness and keeps
    /// it within the taskbar's length, 4 DIP from either end.
    private bool TryTaskbarBand(double dipX, double dipY, double x, double y, double w, double h,
        out double bx, out double by)
    {
        // Outputs default to the inputs, which callers rely on when the method returns false.
        bx = x;
        by = y;
        var tb = TaskbarHelper.GetTaskbar();
        if (!tb.Found) return false;

        double tbLeft = tb.Rect.Left / dipX;
        double tbTop = tb.Rect.Top / dipY;
        double tbRight = tb.Rect.Right / dipX;
        double tbBottom = tb.Rect.Bottom / dipY;

        bool horizontal = tb.Edge == TaskbarEdge.Bottom || tb.Edge == TaskbarEdge.Top;

        // Strict comparisons mean a box that only touches the taskbar edge does not count as
        // overlapping.
        bool overlap = x < tbRight && x + w > tbLeft && y < tbBottom && y + h > tbTop;
        if (!overlap)
            return false;

        if (horizontal)
        {
            by = tbTop + (tbBottom - tbTop - h) / 2;
            // Math.Max keeps the range valid when the widget is longer than the taskbar: with
            // tbLeft 0, tbRight 100 and w 120 both bounds are 4, so bx is 4.
            bx = Math.Clamp(x, tbLeft + 4, Math.Max(tbLeft + 4, tbRight - w - 4));
        }
        else
        {
            // Centering across the thickness: a left taskbar spanning 0 to 48 DIP with w 40 gives
            // bx 4.
            bx = tbLeft + (tbRight - tbLeft - w) / 2;
            by = Math.Clamp(y, tbTop + 4, Math.Max(tbTop + 4, tbBottom - h - 4));
        }
        return true;
    }

    /// <summary>Blur the strip in proportion to drag speed above 1400 DIP/s, up to a radius of 6.</summary>
    private void UpdateMotionBlur(double x, double y)
    {
        if (!_settings.Current.Appearance.EnableAnimations) return;
        var now = DateTime.UtcNow;
        double dt = (now - _lastMoveTime).TotalSeconds;
        // Two moves with the same timestamp would divide by zero, so such a sample is dropped.
        if (dt <= 0) return;
        double speed = (Math.Abs(x - _lastMoveX) + Math.Abs(y - _lastMoveY)) / dt; // DIP/s
        _lastMoveTime = now;
        _lastMoveX = x;
        _lastMoveY = y;
        // Example: 2200 DIP/s gives radius (2200 − 1400) / 400 = 2; anything from 3800 DIP/s up is
        // capped at 6.
        _motionBlur.Radius = speed <= 1400 ? 0 : Math.Min(6, (speed - 1400) / 400);
    }

    private void ClearMotionBlur() => _motionBlur.Radius = 0;

    // ---------------------------------------------------------------------
    // Position
    // ---------------------------------------------------------------------

    private readonly System.Windows.Threading.DispatcherTimer _animTimer;
    private DateTime _animStart;
    private double _animFromX, _animFromY;
    private double _animToX, _animToY;
    /// <summary>
    /// Length of every MoveTo animation, in milliseconds.
    /// </summary>
    private const double AnimMs = 190;

    /// <summary>Re-place the widget (settings change, screen layout change…).</summary>
    public void Reposition(bool animate = true)
    {
        try
        {
            // Does nothing while dragging, so the drag code alone owns Left/Top, or before the
            // window is loaded.
            if (_dragging || !IsLoaded) return;
            // Forces layout so ActualWidth/ActualHeight reflect the current badges before
            // positions are computed.
            UpdateLayout();

            var (dipX, dipY) = Dpi();
            double w = ActualWidth, h = ActualHeight;
            double x, y;

            if (W.FreeMove)
            {
                // A stored free position of exactly (0, 0) is treated as unset and replaced by the
                // current window position.
                if (W.FreeX == 0 && W.FreeY == 0) { W.FreeX = L; W.FreeY = T; }
                x = W.FreeX;
                y = W.FreeY;

                if (!TryTaskbarBand(dipX, dipY, x, y, w, h, out x, out y))
                {
                    var work = CurrentWorkAreaDip(dipX, dipY, x, y, w, h);
                    (x, y) = WidgetPlacement.Clamp(x, y, w, h, work);
                }
            }
            else if (W.Position == WidgetPosition.Taskbar)
            {
                var tb = TaskbarHelper.GetTaskbar();
                double tbW = w * dipX, tbH = h * dipY;
                var rect = TaskbarHelper.ComputeTaskbarRect(tb, tbW, tbH);
                x = rect.Left / dipX;
                y = rect.Top / dipY;
            }
            else
            {
                var work = CurrentWorkAreaDip(dipX, dipY, L, T, w, h);
                (x, y) = WidgetPlacement.Anchor(W.Position, work, w, h);
            }

            // Overlay mode stays above the taskbar; otherwise sit below normal apps.
            if (W.OverlayMode) Interop.WindowEffects.KeepAboveTaskbar(this, Interop.TaskbarHelper.GetTaskbar().Hwnd);
            else Interop.WindowEffects.SendBelowApps(this);

            double dist = Math.Abs(x - L) + Math.Abs(y - T);
            // Moves of 1 DIP or less, and jumps of 4000 DIP or more, are applied instantly instead
            // of eased.
            MoveTo(x, y, animate && SmoothMovement && dist > 1 && dist < 4000);
        }
        catch (Exception ex) { Services.Log.Debug("Reposition failed: " + ex.Message); }
    }

    /// <summary>
    /// The instant path also stops any running animation, which would otherwise overwrite Left/Top
    /// on its next tick.
    /// </summary>
    private void MoveTo(double x, double y, bool animate)
    {
        if (!animate)
        {
            StopAnim();
            Left = x;
            Top = y;
            return;
        }
        // Starting from the current position lets a retarget mid-animation continue smoothly from
        // where the window is.
        _animFromX = L; _animFromY = T;
        _animToX = x; _animToY = y;
        _animStart = DateTime.UtcNow;
        _animTimer.Start();
    }

    private void OnAnimTick(object? sender, EventArgs e)
    {
        double elapsed = (DateTime.UtcNow - _animStart).TotalMilliseconds;
        double t = elapsed / AnimMs;
        // Once 190 ms have passed the window lands exactly on the target and the timer stops,
        // whatever the tick timing.
        if (t >= 1.0)
        {
            Left = _animToX; Top = _animToY;
            StopAnim();
            return;
        }
        // ease-out-cubic
        double e2 = EaseOutCubic(t);
        Left = _animFromX + (_animToX - _animFromX) * e2;
        Top = _animFromY + (_animToY - _animFromY) * e2;
    }

    private void StopAnim() => _animTimer.Stop();

    /// <summary>
    /// Fast start, slow finish: t = 0.5 gives 1 − 0.5³ = 0.875 of the distance covered.
    /// </summary>
    private static double EaseOutCubic(double t) { t = 1 - t; return 1 - t * t * t; }

    // ---------------------------------------------------------------------
    // Cleanup
    // ---------------------------------------------------------------------

    protected override void OnClosed(EventArgs e)
    {
        // Stops both timers and unsubscribes from the shell so no timer tick or shell event
        // reaches the closed window.
        _repositionTimer.Stop();
        _animTimer.Stop();
        _shell.SnapshotApplied -= OnSnapshotApplied;
        _shell.TaskbarItems.CollectionChanged -= OnTaskbarItemsChanged;
        base.OnClosed(e);
    }
}
