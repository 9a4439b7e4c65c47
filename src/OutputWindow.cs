using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;

namespace ZalveRel;

/// <summary>The single fullscreen/chromeless window displaying the countdown on one chosen screen.</summary>
public partial class OutputWindow : Window
{
    // A color of alpha 1: the hit surface must be "non-transparent" to window hit-testing,
    // or clicks fall through the transparent overlay to the windows beneath (and mousedown
    // handlers like drag-to-move never fire). Alpha 1 is visually invisible.
    private static readonly IBrush HitSurface = new ImmutableSolidColorBrush(Color.FromArgb(1, 0, 0, 0));
    /// <summary>
    /// A second near-invisible brush, differing only in alpha, so Render can swap the surface brush
    /// whenever the text changes and force the surface to repaint with it.
    /// </summary>
    private static readonly IBrush HitSurfaceAlt = new ImmutableSolidColorBrush(Color.FromArgb(2, 0, 0, 0));

    private DisplayInfo _display = null!;
    private OutputMode _mode;
    private bool _allowClose;
    private DispatcherTimer? _keepOnTop;

    /// <summary>
    /// True for overlay as well as windowed, unlike IsWindowed.
    /// </summary>
    private bool IsWindowedOrOverlay => _mode != OutputMode.Fullscreen;
    public event Action<KeyEventArgs>? ShortcutKey;

    public OutputWindow() : this(false)
    {
    }

    public OutputWindow(bool overlay)
    {
        InitializeComponent();
        if (overlay) MakeTransparent();

        KeyDown += (_, e) => ShortcutKey?.Invoke(e);

        // Title bar chrome: double-click maximizes, drag moves (like a browser window)
        TitleBar.PointerPressed += (_, e) =>
        {
            // In fullscreen the title bar is hidden and presses on it do nothing.
            if (!IsWindowedOrOverlay) return;
            if (e.ClickCount == 2)
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            else if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };
        // Overlay: drag anywhere on the timer text to move the overlay; the corner grip resizes it.
        Surface.PointerPressed += (_, e) =>
        {
            if (_mode != OutputMode.Overlay) return;
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // A press over the visible grip resizes from the bottom-right corner. Any other press
            // on the overlay moves it.
            if (ResizeGrip.IsPointerOver) BeginResizeDrag(WindowEdge.SouthEast, e);
            else BeginMoveDrag(e);
            // The press is consumed so no other handler acts on the drag.
            e.Handled = true;
        };
        // Overlay: reveal its drag/resize chrome while the pointer is over it
        PointerEntered += (_, _) => ShowOverlayChrome(true);
        PointerExited += (_, _) => ShowOverlayChrome(false);

        // Window size + position persist on move/resize
        PositionChanged += (_, _) => RememberWindowedBounds();
        SizeChanged += (_, _) => RememberWindowedBounds();

        Opened += (_, _) =>
        {
            // Transparency is applied again once the native window exists, since a hint set
            // earlier may not have taken effect.
            if (_mode == OutputMode.Overlay) MakeTransparent(); // ensure the OS has configured alpha
            ApplyPlatformTweaks();
        };
    }

    private void MakeTransparent()
    {
        TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
        Background = Brushes.Transparent;
        Surface.Background = HitSurface; // ~1% alpha: invisible, but still hit-testable
    }

    /// Current display the output is shown on.
    public DisplayInfo CurrentDisplay => _display;

    /// <summary>
    /// True only in windowed mode. Overlay is excluded, so it still gets no-activate behaviour.
    /// </summary>
    public bool IsWindowed => _mode == OutputMode.Windowed;

    public OutputMode Mode => _mode;

    /// The window's size and position as last moved/resized by the user (windowed and overlay modes).
    public Rect? WindowedBounds { get; private set; }

    /// <summary>Shows the window on <paramref name="d"/> in the given mode.
    ///
    /// Overlay: shown unmaximized and topmost at the saved size/position, or in the top-right
    /// corner of the display.
    /// Windowed: system decorations restored for standard desktop interaction, centered on first show.
    /// Fullscreen: covers the display; on macOS it then enters native fullscreen.</summary>
    public void ShowOn(DisplayInfo d, OutputMode mode, Rect? savedBounds)
    {
        var firstShow = !IsVisible;
        // True on the first show, when no display was set yet, or when the display key changes.
        // Overlay placement only happens then.
        var moved = _display == null || _display.Key != d.Key;
        // Tracking stays off while the window is placed, so the moves and resizes caused here are
        // not saved as user bounds. SettleAndTrack turns it back on after settling; fullscreen
        // leaves it off.
        _trackBounds = false; // settle first (settle nulls + _trackBounds=true below)
        _display = d;
        _mode = mode;
        View.SetOverlay(mode == OutputMode.Overlay);

        if (mode == OutputMode.Overlay)
        {
            if (WindowState != WindowState.Normal) WindowState = WindowState.Normal; // leave fullscreen ↔ windowed
            MakeTransparent();
            SystemDecorations = SystemDecorations.None;
            TitleBar.IsVisible = false;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            Cursor = new Cursor(StandardCursorType.SizeAll); // move cursor; grip shows a resize cursor
            MinWidth = 120;
            MinHeight = 50;
            if (firstShow || moved)
            {
                // These minimums match MinWidth and MinHeight above. Smaller saved bounds fall
                // back to the default corner placement.
                if (savedBounds is { Width: >= 120, Height: >= 50 } b && Fits(b, d))
                    PlaceAt(new PixelPoint((int)b.X, (int)b.Y), b.Width, b.Height);
                else
                {
                    // Default overlay is 26% of the display width in DIPs, 38% as tall, with a 2%
                    // margin from the top-right corner. For 1920 px at Scaling 1: w=499, h=190,
                    // margin 38.4, so x=Right-537 and y=Y+38.
                    var w = Math.Round(d.Bounds.Width / d.Scaling * 0.26);
                    var h = Math.Round(w * 0.38);
                    var margin = d.Bounds.Width / d.Scaling * 0.02;
                    PlaceAt(new PixelPoint(d.Bounds.Right - (int)((w + margin) * d.Scaling),
                        d.Bounds.Y + (int)(margin * d.Scaling)), w, h);
                }
            }
            StartKeepOnTop();
        }
        else if (mode == OutputMode.Windowed)
        {
            StopKeepOnTop(); // never stack live output above every other app
            if (WindowState == WindowState.FullScreen) WindowState = WindowState.Normal; // leave fullscreen
            SystemDecorations = SystemDecorations.Full;
            TitleBar.IsVisible = true;
            Topmost = false;
            ShowInTaskbar = true;
            ShowActivated = true;
            Cursor = Cursor.Default;
            if (firstShow)
            {
                // Saved windowed bounds are reused only on the first show, and only if at least
                // 200x120 and on this display.
                if (savedBounds is { Width: >= 200, Height: >= 120 } b && Fits(b, d))
                    PlaceAt(new PixelPoint((int)b.X, (int)b.Y), b.Width, b.Height);
                else
                {
                    var w = d.Bounds.Width / d.Scaling * 0.5;
                    // The extra 30 is the title bar height, keeping a 16:9 area below it. For 1920
                    // px at Scaling 1: w=960, h=570, centred by converting DIPs to pixels.
                    var h = w * 9.0 / 16 + 30;
                    Width = w;
                    Height = h;
                    Position = new PixelPoint(d.Bounds.X + (int)((d.Bounds.Width - w * d.Scaling) / 2),
                        d.Bounds.Y + (int)((d.Bounds.Height - h * d.Scaling) / 2));
                }
            }
        }
        else // Fullscreen
        {
            StopKeepOnTop();
            TitleBar.IsVisible = false;
            // On macOS the window keeps a border and is not topmost, because it enters native
            // fullscreen after showing.
            SystemDecorations = Platform.IsMac ? SystemDecorations.BorderOnly : SystemDecorations.None;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = !Platform.IsMac;
            Cursor = new Cursor(StandardCursorType.None);
            if (WindowState != WindowState.Normal && !Platform.IsMac)
                WindowState = WindowState.Normal; // leave fullscreen before moving off its screen
            // Moving before Show puts the window on the target display first. It is covered again
            // once visible.
            CoverDisplay(d); // aim at the target so a Space-switch picks the right screen
        }

        if (!IsVisible)
            Show();

        if (mode == OutputMode.Fullscreen)
        {
            // Fullscreen only: cover the display again once showing; on macOS then enter
            // native fullscreen on that screen.
            Dispatcher.UIThread.Post(() =>
            {
                CoverDisplay(d);
                if (Platform.IsMac)
                    WindowState = WindowState.FullScreen;
            }, DispatcherPriority.Background);
        }

        ApplyPlatformTweaks();

        // Fullscreen has no settle targets and no bound tracking. Its size comes from the display,
        // not the user.
        if (mode == OutputMode.Fullscreen)
        {
            _targetPos = null;
            _targetSize = null;
        }
        else
            SettleAndTrack();
        View.InvalidateVisual();
    }

    private void ShowOverlayChrome(bool show)
    {
        show &= _mode == OutputMode.Overlay;
        OverlayFrame.IsVisible = show;
        ResizeGrip.IsVisible = show;
    }

    private void StartKeepOnTop()
    {
        // Calling this again while the timer runs does nothing, so only one timer ever re-asserts
        // topmost.
        if (_keepOnTop != null) return;
        _keepOnTop = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) =>
        {
            // The timer may fire after a mode switch or a hide. It acts only for a visible
            // overlay.
            if (_mode != OutputMode.Overlay || !IsVisible) return;
            DisplayService.KeepOnTop(this);
            DisplayService.MacOverlayBehaviour(this, true);
        });
        _keepOnTop.Start();
    }

    private void StopKeepOnTop()
    {
        _keepOnTop?.Stop();
        _keepOnTop = null;
    }

    private void CoverDisplay(DisplayInfo d)
    {
        Position = d.Bounds.Position;
        Width = d.Bounds.Width / d.Scaling;
        Height = d.Bounds.Height / d.Scaling;
    }

    private void ApplyPlatformTweaks()
    {
        var overlay = _mode == OutputMode.Overlay;
        // Except in windowed mode, clicking the output must not activate this app.
        DisplayService.SetNoActivate(this, !IsWindowed);
        // The overlay belongs on top of other apps' screen content.
        DisplayService.MacOverlayBehaviour(this, overlay);
        if (overlay) DisplayService.KeepOnTop(this);
    }

    private static bool Fits(Rect r, DisplayInfo d)
    {
        // Only the point 40,20 inside the saved top-left corner is tested. The display rectangle
        // is grown by 50 on each side and also scaled by 1/Scaling and by Scaling. With Scaling 2
        // and bounds 0,0,1920x1080, the point passes inside -50..1970, -50..985 or -50..3890.
        var pt = new Point(r.X + 40, r.Y + 20);
        foreach (var f in new[] { 1.0, 1.0 / d.Scaling, d.Scaling })
        {
            var b = d.Bounds;
            if (new Rect(b.X * f - 50, b.Y * f - 50, b.Width * f + 100, b.Height * f + 100).Contains(pt))
                return true;
        }
        return false;
    }

    private bool _trackBounds;
    private PixelPoint? _targetPos;
    private Size? _targetSize;
    private int _showGeneration;
    private string? _lastText;

    /// <summary>Set size and position and remember them as the target to re-assert while settling.</summary>
    private void PlaceAt(PixelPoint pos, double w, double h)
    {
        _targetPos = pos;
        _targetSize = new Size(w, h);
        Width = w;
        Height = h;
        Position = pos;
    }

    /// <summary>Re-set size/position on the next tick and again after a short delay (not if a newer
    /// show superseded this one), then start tracking user moves and resizes.</summary>
    private void SettleAndTrack()
    {
        // Each show gets a new generation. HideOutput or a later ShowOn bumps it, so the delayed
        // step of an older show returns early instead of re-asserting stale targets or re-enabling
        // tracking.
        var gen = ++_showGeneration;

        void Reassert()
        {
            if (!IsVisible) return;
            // Sizes within one unit of the target count as settled, so rounding alone never
            // triggers another resize.
            if (_targetSize is { } s && (Math.Abs(Width - s.Width) > 1 || Math.Abs(Height - s.Height) > 1))
            {
                Width = s.Width;
                Height = s.Height;
            }
            if (_targetPos is { } p && Position != p) Position = p;
            // The overlay's transparency is re-applied if the platform has not granted full
            // transparency.
            if (_mode == OutputMode.Overlay && ActualTransparencyLevel != WindowTransparencyLevel.Transparent)
                MakeTransparent();
        }

        Dispatcher.UIThread.Post(Reassert, DispatcherPriority.Background);
        // The first re-assert runs as soon as the dispatcher is idle. This one runs about 400 ms
        // later, then drops the targets and starts remembering user moves.
        DispatcherTimer.RunOnce(() =>
        {
            if (gen != _showGeneration) return;
            Reassert();
            _targetPos = null;
            _targetSize = null;
            _trackBounds = true;
            RememberWindowedBounds();
        }, TimeSpan.FromMilliseconds(400));
    }

    public void HideOutput()
    {
        _trackBounds = false;
        // Invalidates any pending settle step from the last show.
        _showGeneration++;
        Hide();
    }


    private void RememberWindowedBounds()
    {
        // Only user-placed, visible, non-maximized windowed or overlay bounds are saved. A zero or
        // negative width means no layout yet.
        if (!_trackBounds || !IsWindowedOrOverlay || !IsVisible || WindowState != WindowState.Normal || Width <= 0) return;
        WindowedBounds = new Rect(Position.X, Position.Y, Bounds.Width, Bounds.Height);
    }

    public void ForceClose()
    {
        _allowClose = true;
        StopKeepOnTop();
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Every close not started by ForceClose is cancelled, so the window stays open and only
        // ForceClose can close it.
        if (!_allowClose) e.Cancel = true; // keep the output alive if the user closes it directly
        base.OnClosing(e);
    }

    public void Render(DisplayFrame f, string message, bool showMessage, bool showProgress, bool blackout)
    {
        View.Render(f, message, showMessage, showProgress, blackout);

        // Overlay: alternate between two near-invisible hit surfaces whenever the text changes,
        // so the surface is repainted along with the text.
        if (_mode == OutputMode.Overlay && f.Text != _lastText)
        {
            _lastText = f.Text;
            Surface.Background = ReferenceEquals(Surface.Background, HitSurface) ? HitSurfaceAlt : HitSurface;
        }
    }
}
