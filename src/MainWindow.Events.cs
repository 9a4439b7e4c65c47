/*
 * Routes keyboard input, saves and restores window placement, and drives the main window's open
 * and close lifecycle. A key press is checked in order: preset hotkeys first, then a guard that
 * leaves keys to a focused text box, then single-key commands. Placement is restored when the
 * window opens, and it is saved with the message and layout when the window is closing. Closing
 * then detaches the theme handler, disposes the API and force-closes any output window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalveRel;

public partial class MainWindow : Window
{
    // ── keyboard ────────────────────────────────────────────────────────

    private void HandleShortcut(KeyEventArgs e)
    {
        var key = e.Key;
        bool shift = (e.KeyModifiers & KeyModifiers.Shift) != 0;
        // Control, Alt or Meta all count as "ctrl", so any of them blocks both preset hotkeys and
        // single-key commands.
        bool ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Meta)) != 0;

        // F1–F9 are preset hotkeys and work anywhere — even while typing a
        // message, which is precisely when you want to switch presets.
        if (key >= Key.F1 && key <= Key.F9 && !ctrl)
        {
            // The index is the offset from F1, so F1 loads preset 0 and F9 loads preset 8.
            LoadPreset((int)key - (int)Key.F1);
            e.Handled = true;
            return;
        }

        // Everything else is deferred while a text box holds focus: space
        // would be the obvious example, because it must still be typeable.
        if (FocusManager?.GetFocusedElement() is TextBox)
        {
            // Escape moves focus back to the window so the following keys act as shortcuts, while
            // every other key is left unhandled for the text box.
            if (key == Key.Escape) { FocusRoot(); e.Handled = true; }
            return;
        }
        if (ctrl) return;

        switch (key)
        {
            case Key.Space: _engine.Toggle(); break;
            case Key.R: _engine.Reset(); break;
            // Holding Shift gives the finer step, 10 instead of 60.
            case Key.Up: case Key.OemPlus: case Key.Add: Nudge(shift ? 10 : 60); break;
            case Key.Down: case Key.OemMinus: case Key.Subtract: Nudge(shift ? -10 : -60); break;
            case Key.M: SetMessageShown(!_messageShown); break;
            case Key.O: SetOutput(!_outputOn); break;
            case Key.B: SetBlackout(!_blackout); break;
            case Key.F: StartFlash(); break;
            case Key.D1: case Key.NumPad1: SetMode(TimerMode.Countdown); break;
            case Key.D2: case Key.NumPad2: SetMode(TimerMode.CountTo); break;
            case Key.D3: case Key.NumPad3: SetMode(TimerMode.Stopwatch); break;
            case Key.D4: case Key.NumPad4: SetMode(TimerMode.Clock); break;
            // Keys with no mapping return without setting Handled, so other handlers still see
            // them.
            default: return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Walks from v up through its visual parents and returns true if v or any ancestor is a
    /// TextBox; a null start returns false.
    /// </summary>
    private static bool IsInsideTextBox(Visual? v)
    {
        for (; v != null; v = v.GetVisualParent())
            if (v is TextBox) return true;
        return false;
    }

    private void FocusRoot()
    {
        FocusManager?.ClearFocus();
        Focus();
    }

    // ── window placement / persistence ──────────────────────────────────
    private void RestorePlacement()
    {
        double left = _settings.WinLeft, top = _settings.WinTop;
        // A NaN coordinate means no position was saved, so the window keeps its default placement
        // and size.
        if (double.IsNaN(left) || double.IsNaN(top)) return;

        // Never restore onto a monitor that is no longer attached.
        var pos = new PixelPoint((int)left, (int)top);
        // The test uses a point 40 right and 20 down from the saved corner, so a window that only
        // barely overlaps a screen is rejected; a saved corner of (-2000, 100) with only a screen
        // at the origin fails, and neither position nor size is applied.
        bool onScreen = Screens.All.Any(s => s.WorkingArea.Contains(pos + new PixelPoint(40, 20)));
        if (!onScreen) return;

        Position = pos;
        // The saved size is never allowed below the window's minimum size.
        Width = Math.Max(MinWidth, _settings.WinWidth);
        Height = Math.Max(MinHeight, _settings.WinHeight);
        // The maximised state is applied last, after the normal position and size have been set.
        if (_settings.WinMaximised) WindowState = WindowState.Maximized;
    }

    private void SaveAll()
    {
        // Bounds are captured only in the Normal state, so a maximised or minimised geometry never
        // overwrites the last normal bounds; the maximised flag is stored on its own.
        if (WindowState == WindowState.Normal)
        {
            _settings.WinLeft = Position.X;
            _settings.WinTop = Position.Y;
            _settings.WinWidth = Bounds.Width;
            _settings.WinHeight = Bounds.Height;
        }
        _settings.WinMaximised = WindowState == WindowState.Maximized;

        RememberOutputBounds();
        _settings.MessageText = MsgText;
        _settings.Layout = Clone(_layout);
        _settings.Save();
    }

    private void HideOutput()
    {
        if (_output == null) return;
        // The output bounds are captured before the output is hidden, then written out
        // immediately.
        RememberOutputBounds();
        _output.HideOutput();
        _settings.Save();
    }

    private void RememberOutputBounds()
    {
        // Nothing is stored when there is no output window or it reports no windowed bounds.
        if (_output?.WindowedBounds is not { } b) return;
        // Overlay and windowed output each keep their own saved rectangle, and any other mode
        // stores nothing.
        if (_output.Mode == OutputMode.Overlay)
        {
            _settings.OverlayLeft = b.Left; _settings.OverlayTop = b.Top;
            _settings.OverlayWidth = b.Width; _settings.OverlayHeight = b.Height;
        }
        else if (_output.Mode == OutputMode.Windowed)
        {
            _settings.OutLeft = b.Left; _settings.OutTop = b.Top;
            _settings.OutWidth = b.Width; _settings.OutHeight = b.Height;
        }
    }

    // ── bento grid ──────────────────────────────────────────────────────

    private static readonly Dictionary<string, (double Width, double Weight)> TileWeights = new()
    {
        ["SetTime"] = (1.15, 1.0),
        ["Remaining"] = (1.15, 1.0),
        ["Clock"] = (1.15, 1.0),
        ["Presets"] = (1.15, 1.0),
        ["Start"] = (0.6, 1.0),
        ["Reset"] = (0.6, 1.0),
        ["Jog"] = (0.6, 1.0),
        ["Mode"] = (0.6, 1.0),
        ["Message"] = (1.4, 0.7),
        ["Send"] = (0.8, 0.7),
        ["Output"] = (1.3, 0.78),
        ["Flash"] = (0.45, 0.7),
    };

    /// <summary>
    /// Pairs a tile key, which matches a key in TileWeights, with its display label.
    /// </summary>
    public static readonly (string, string)[] TileNames =
    {
        ("SetTime", "Set duration"),
        ("Remaining", "Time remaining"),
        ("Clock", "Current time"),
        ("Presets", "Presets"),
        ("Start", "Start / pause"),
        ("Reset", "Reset"),
        ("Jog", "Jog"),
        ("Mode", "Mode"),
        ("Output", "Output"),
        ("Message", "Message"),
        ("Send", "Send message"),
        ("Flash", "Flash"),
    };

    private static readonly TimeSpan FlashLength = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Two bars 5 units wide and 18 tall with a gap from 5 to 9; the play triangle below has the
    /// same 18-unit height.
    /// </summary>
    private static readonly Geometry PauseGeometry =
        Geometry.Parse("M 0,0 L 5,0 L 5,18 L 0,18 Z M 9,0 L 14,0 L 14,18 L 9,18 Z");

    private static readonly Geometry PlayGeometry =
        Geometry.Parse("M 0,0 L 14,9 L 0,18 Z");

    // ── set time ────────────────────────────────────────────────────────

    private void OnEngineStateChanged() => UpdateControls();

    /// <summary>
    /// Only the in-memory settings are updated here; they are written to disk by SaveAll and
    /// HideOutput.
    /// </summary>
    private void OnMessageChanged(object? sender, TextChangedEventArgs e)
        => _settings.MessageText = MsgText;

    // ── rendering ───────────────────────────────────────────────────────

    private void OnFrame(object? sender, EventArgs e) => RenderFrame();

    // ── window events ───────────────────────────────────────────────────

    private void OnOpened(object? sender, EventArgs e)
    {
        RestorePlacement();

        // The handler is attached only when screen information is available.
        if (Screens != null) Screens.Changed += OnScreensChanged;

        RefreshDisplays();
        StartApi();

        // Reopens the output if the saved settings had it on.
        if (_settings.OutputOn) SetOutput(true);

        StartUpdateChecks();
        OnThemeChanged();
        UpdateControls();
        LoadSetBoxesFromEngine();
        RenderFrame();
    }

    /// <summary>
    /// Posting queues the display refresh on the UI thread instead of running it inside the screens
    /// event.
    /// </summary>
    private void OnScreensChanged(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(OnDisplaysChanged);

    private void OnWindowMoved(object? sender, PixelPointEventArgs e) => CheckOutputWindowing();

    /// <summary>
    /// Saving runs while the window is still open, so its position and bounds are still current.
    /// </summary>
    private void OnClosing(object? sender, WindowClosingEventArgs e) => SaveAll();

    private void OnClosed(object? sender, EventArgs e)
    {
        // AppTheme.Changed is static, so detaching here keeps the event from holding on to the
        // closed window.
        AppTheme.Changed -= OnThemeChanged;
        _api.Dispose();
        _output?.ForceClose();
    }

    // ── pure helpers, kept static so they're obviously side-effect free ──

    internal static string Err(string msg)
        => System.Text.Json.JsonSerializer.Serialize(new { message = msg });

    /// <summary>
    /// Returns the whole seconds parsed from values[key], with fractions truncated (90.7 s becomes
    /// 90); a missing key or an unparsable value gives the fallback.
    /// </summary>
    private static int Seconds(string key, int fallback, IReadOnlyDictionary<string, string> values)
        => values.TryGetValue(key, out var s)
        && TimerEngine.TryParseDuration(s, out var t)
           ? (int)t.TotalSeconds
           : fallback;
}
