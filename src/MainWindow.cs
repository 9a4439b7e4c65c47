using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRel;

/// <summary>
/// The operator's control panel. Every value passes through the shared <see cref="TimerEngine"/>;
/// the big screen is a separate window that renders that same engine.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettings _settings;
    private readonly TimerEngine _engine = new();
    private readonly DispatcherTimer _tick;
    private readonly ApiServer _api;
    private OutputWindow? _output;

    private bool _outputOn;
    private bool _outputLost;
    private bool _blackout;
    private bool _messageShown;
    private string MsgText => MessageInput.Text ?? "";

    // Drag-and-drop arrangement.
    private string _version = "v2.0.5";
    private Border? _dragTile;
    private Point _dragStart;
    private bool _dragging;
    private (Border? target, DropZone zone) _dropTarget;
    private readonly List<Button> _presetButtons = new();
    private readonly Dictionary<string, Border> _tiles = new();
    private List<List<string>> _layout = new();
    private DisplayInfo? SelectedDisplay => DisplayCombo.SelectedItem as DisplayInfo;
    private List<DisplayInfo> _displays = new();
    private DateTime _flashStartUtc = DateTime.MinValue;   // drives the flash animation
    private bool _flashUiOn;
    private string _lastState = "";
    private TimerMode? _setBoxesMode;
    private KeyModifiers _lastModifiers;
    private bool _suppressDisplay;
    private PixelRect? _lastPanelScreen;

    private UpdateInfo? _update;
    private bool _updating;
    private DispatcherTimer? _updateTimer;

    public MainWindow()
    {
        _settings = AppSettings.Load();
        AppTheme.Apply(_settings.Theme);
        InitializeComponent();
        _version = "v" + UpdateService.CurrentVersion.Major + "." + UpdateService.CurrentVersion.Minor
                 + "." + UpdateService.CurrentVersion.Build;
        VersionText.Text = _version;
        SetHint.Text = "Enter to load · " + Platform.ModKeyName + "-click a preset to save";

        // Configure the engine first, then subscribe — Changed fires as soon as a
        // target or duration is loaded, and the handlers can reference state (the
        // resolved time of day) that is only assigned after the load.
        _engine.AmberAt = TimeSpan.FromSeconds(_settings.AmberSeconds);
        _engine.RedAt = TimeSpan.FromSeconds(_settings.RedSeconds);
        _engine.AtZero = _settings.AtZero;
        if (TimerEngine.TryParseTimeOfDay(_settings.CountToTime, out var t)) _engine.LoadTarget(t);
        // A negative saved duration is clamped to zero.
        _engine.LoadDuration(TimeSpan.FromSeconds(Math.Max(0, _settings.DurationSeconds)));
        _engine.Changed += OnEngineStateChanged;

        MessageInput.Text = _settings.MessageText;
        MessageInput.TextChanged += (_, _) =>
        {
            _settings.MessageText = MessageInput.Text ?? "";
            _settings.Save();
            RenderFrame();                      // the message shows on the screen — keep it live
        };

        MessageInput.KeyDown += MessageInput_KeyDown;
        foreach (var tb in new[] { HoursBox, MinutesBox, SecondsBox })
        {
            // Tunnel, so Up/Down spin before the box uses the first press to collapse its selection.
            tb.AddHandler(KeyDownEvent, SetBox_KeyDown, RoutingStrategies.Tunnel);
            tb.GotFocus += (_, _) =>
            {
                // Select on focus arrival, not on click — so a click still positions
                // the caret instead of being swallowed by the select-all.
                Dispatcher.UIThread.Post(() => tb.SelectAll(), DispatcherPriority.Input);
            };
            tb.PointerWheelChanged += SetBox_Wheel;
        }

        BuildPresets();
        SetupTiles();
        _api = new ApiServer(HandleApiFromThread) { StaticFiles = WebAssets.Get };
        // At 40 ms this redraws 25 times a second, at render priority on the UI thread.
        _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(40), DispatcherPriority.Render,
            (_, _) => RenderFrame());
        _tick.Start();

        AppTheme.Changed += OnThemeChanged;
        // Tunnel routing lets the window see keys before the focused control does.
        AddHandler(KeyDownEvent, OnWindowKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        // handledEventsToo means presses are seen even when a child control has already handled
        // them.
        AddHandler(PointerPressedEvent, OnWindowPointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // The API server starts only after the window has opened, once the saved window placement
        // has been applied.
        Opened += OnOpened;
        // The position itself is stored by SaveAll at closing.
        PositionChanged += OnWindowMoved;
        Closing += OnClosing;
        // The API server is stopped only once the window has actually closed.
        Closed += OnClosed;
        UpdateMessageButton();
        UpdateLockUi();
        UpdateControls();
        LoadSetBoxesFromEngine();
    }

    // ---------------------------------------------------------------- Theme

    private void ThemeButton_Click(object? sender, RoutedEventArgs e)
    {
        // When the theme follows the system, this switches to the opposite of what is currently
        // shown and leaves system mode.
        _settings.Theme = AppTheme.IsLight ? ThemeMode.Dark : ThemeMode.Light;
        AppTheme.Apply(_settings.Theme);
        _settings.Save();
    }

    private void OnThemeChanged()
    {
        LogoImage.Source = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri(AppTheme.IsLight
            ? "avares://ScreenTimer/Assets/soldaza-logo-dark.png"
            : "avares://ScreenTimer/Assets/soldaza-logo.png")));
        ThemeButton.Content = AppTheme.IsLight ? "Dark mode" : "Light mode";
        ToolTip.SetTip(ThemeButton, _settings.Theme == ThemeMode.System
            ? "Following the system appearance. Click to switch manually."
            : "Switch the control panel theme");
        // Clearing the cached state makes the next RenderFrame repaint everything with the new
        // theme's brushes, instead of skipping an unchanged state.
        _lastState = "";
        UpdateMessageButton();
        UpdateApiUi();
        UpdateControls();
        RenderFrame();
    }

    private static Avalonia.Media.IBrush DigitBrush(TimerColour c) => c switch
    {
        TimerColour.Amber => AppTheme.Res("DigitAmberBrush"),
        TimerColour.Red => AppTheme.Res("DigitRedBrush"),
        _ => AppTheme.Res("StrongTextBrush"),
    };

    private static void SetClass(Avalonia.StyledElement el, string cls, bool on)
    {
        // Add only when the class is absent, so repeated calls leave the element with a single
        // entry.
        if (on) { if (!el.Classes.Contains(cls)) el.Classes.Add(cls); }
        else el.Classes.Remove(cls);
    }

    // ---------------------------------------------------------------- Tiles & arrangement

    /// <summary>The default board: three rows of four.</summary>
    private static List<List<string>> DefaultLayout() => new()
    {
        new() { "SetTime",  "Remaining", "Mode",   "Clock"  },
        new() { "Presets",  "Jog",       "Reset",  "Start"  },
        new() { "Message",  "Send",      "Flash",  "Output" },
    };

    /// <summary>Wires each tile's title bar for drag-to-rearrange, and builds the initial board.</summary>
    private void SetupTiles()
    {
        foreach (var tile in new[] { TileSetTime, TileRemaining, TileClock, TilePresets, TileStart,
                                     TileReset, TileJog, TileMode, TileOutput, TileMessage, TileSend, TileFlash })
        {
            // Each tile's Tag is its key in layouts and settings, so it must match the names used
            // in DefaultLayout.
            _tiles[(string)tile.Tag!] = tile;
            // The title TextBlock is either a direct child of the tile's DockPanel or sits inside
            // its first Grid. The casts and First() throw if a tile has neither.
            var header = ((DockPanel)tile.Child!).Children.OfType<TextBlock>().FirstOrDefault()
                         ?? ((DockPanel)tile.Child!).Children.OfType<Grid>().First().Children.OfType<TextBlock>().First();
            header.PointerPressed += TileTitle_PointerPressed;
            header.PointerMoved += TileTitle_PointerMoved;
            header.PointerReleased += TileTitle_PointerReleased;
            header.PointerCaptureLost += (_, _) => EndDrag(false);
        }
        // A saved arrangement is first repaired by UpgradeLayout and then must still pass
        // ValidLayout; anything that fails either step falls back to the default three rows of
        // four.
        _layout = UpgradeLayout(_settings.Layout) is { } u && ValidLayout(u) ? u : DefaultLayout();
        BuildBoard();
    }

    /// <summary>A saved arrangement must place every tile exactly once.</summary>
    private bool ValidLayout(List<List<string>> layout)
    {
        if (layout == null || layout.Count == 0) return false;
        var flat = layout.SelectMany(r => r ?? new()).ToList();
        // Matching the count, having no repeats and using only known names together mean every
        // tile appears exactly once. Empty or null rows are also refused.
        return flat.Count == _tiles.Count
               && flat.Distinct().Count() == flat.Count
               && flat.All(_tiles.ContainsKey)
               && layout.All(r => r != null && r.Count > 0);
    }

    /// <summary>
    /// Carries a saved arrangement forward: unknown or repeated tiles and empty rows are
    /// dropped, and tiles added since that save are appended to the last row rather than
    /// forcing a reset of the whole arrangement.
    /// </summary>
    private List<List<string>>? UpgradeLayout(List<List<string>> saved)
    {
        // Null or empty input returns null, which tells the caller to use the default layout.
        if (saved == null || saved.Count == 0) return null;
        // Duplicates are removed only within a row. A tile repeated in two different rows survives
        // here, so ValidLayout then rejects the whole arrangement and the default board is used.
        var kept = saved.Where(r => r != null)
                        .Select(r => r.Where(_tiles.ContainsKey).Distinct().ToList())
                        .Where(r => r.Count > 0).ToList();
        if (kept.Count == 0) return null;
        var have = new HashSet<string>(kept.SelectMany(r => r));
        // Tiles missing from the save go to the end of the last kept row. For example, a saved
        // [[A,B],[C]] with a new tile D becomes [[A,B],[C,D]].
        foreach (var name in _tiles.Keys)
            if (!have.Contains(name)) kept[^1].Add(name);
        return kept;
    }

    /// <summary>
    /// Each row is copied, so editing the clone never changes the source arrangement.
    /// </summary>
    private static List<List<string>> Clone(List<List<string>> l) => l.Select(r => r.ToList()).ToList();
}
