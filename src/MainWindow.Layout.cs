/*
 * Lays out the dashboard's tiles as rows of star-sized grids built from `_layout`, a list of rows
 * of tile ids. It also lets the user drag tiles by their titles to reorder them, and it drives the
 * per-frame display of the timer. A drag starts in the title press handler, picks a target and
 * zone in `HitTarget` while the pointer moves, and on release rewrites `_layout`, rebuilds the
 * board and saves settings. Rendering turns the engine's frame into the big digits, progress bar,
 * clock and state line, and optionally the output window. The rest keeps the mode buttons,
 * set-time boxes and the nine F-key presets in step with the engine and persisted settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace ZalveRel;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds the whole board from `_layout`, leaving out ids listed in `_settings.HiddenTiles`.
    /// The same tile Borders are reused, not recreated.
    /// </summary>
    private void BuildBoard()
    {
        // Avalonia controls can have only one parent, so each tile is detached from its old row
        // grid before it is added to a new one.
        foreach (Border tile in _tiles.Values)
            if (tile.Parent is Panel panel) panel.Children.Remove(tile);
        Board.Children.Clear();
        Board.RowDefinitions.Clear();

        // Filtering can empty a row, and empty rows are dropped. If every tile is hidden, the full
        // layout is shown instead so the board is never blank.
        var hidden = new HashSet<string>(_settings.HiddenTiles);
        var rows = _layout
            .Select(row => row.Where(id => !hidden.Contains(id)).ToList())
            .Where(row => row.Count > 0)
            .ToList();
        if (rows.Count == 0) rows = Clone(_layout);

        for (int r = 0; r < rows.Count; r++)
        {
            List<string> rowIds = rows[r];
            // A row's star height is the largest weight among its visible tiles. For example, rows
            // with max weights 2 and 1 get two thirds and one third of the board height.
            double height = rowIds.Max(id => TileWeights[id].Weight);
            Board.RowDefinitions.Add(new RowDefinition(height, GridUnitType.Star));
            var rowGrid = new Grid();
            Grid.SetRow(rowGrid, r);
            for (int c = 0; c < rowIds.Count; c++)
            {
                // Columns share the row width in proportion to each tile's `Width` weight.
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition(TileWeights[rowIds[c]].Width, GridUnitType.Star));
                Border tile = _tiles[rowIds[c]];
                Grid.SetColumn(tile, c);
                rowGrid.Children.Add(tile);
            }
            Board.Children.Add(rowGrid);
        }
        // The layout kept in settings is `_layout` with hidden tiles still in place, so a tile
        // that is shown again returns to its old position. Saving to disk is left to the caller.
        _settings.Layout = Clone(_layout);
    }

    // ---------- Drag and drop ----------

    private (int row, int col) Find(string id)
    {
        for (int r = 0; r < _layout.Count; r++)
        {
            int c = _layout[r].IndexOf(id);
            if (c >= 0) return (r, c);
        }
        return (-1, -1);
    }

    /// <summary>
    /// Swap exchanges the two ids in place. Every other zone removes the source first and only then
    /// looks up the target, because removal can shift the target's column or row index. For
    /// example, in row [A,B,C], dropping A After C removes A to give [B,C], finds C at 1 and
    /// inserts at 2, giving [B,C,A].
    /// </summary>
    private void ApplyDrop(string source, string target, DropZone zone)
    {
        if (source == target || zone == DropZone.None) return;
        if (zone == DropZone.Swap)
        {
            (int sr, int sc) = Find(source);
            (int tr, int tc) = Find(target);
            _layout[sr][sc] = target;
            _layout[tr][tc] = source;
        }
        else
        {
            (int sr, int sc) = Find(source);
            _layout[sr].RemoveAt(sc);
            // A row left empty by the move is removed so later row indices stay meaningful.
            if (_layout[sr].Count == 0) _layout.RemoveAt(sr);
            (int tr, int tc) = Find(target);
            switch (zone)
            {
                case DropZone.Before: _layout[tr].Insert(tc, source); break;
                case DropZone.After: _layout[tr].Insert(tc + 1, source); break;
                // Above and Below create a new single-tile row next to the target's row instead of
                // joining it.
                case DropZone.Above: _layout.Insert(tr, new List<string> { source }); break;
                case DropZone.Below: _layout.Insert(tr + 1, new List<string> { source }); break;
            }
        }
        BuildBoard();
        _settings.Save();
    }

    /// <summary>
    /// Walks up the visual tree from a title element to the registered tile Border that contains
    /// it. A Border only matches if it is the very instance stored in `_tiles` under its own string
    /// tag.
    /// </summary>
    private Border? TileOf(Visual? v)
    {
        while (v != null)
        {
            if (v is Border b && b.Tag is string id && _tiles.TryGetValue(id, out Border? t) && t == b) return b;
            v = v.GetVisualParent();
        }
        return null;
    }

    private void TileTitle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Drags start only with the left button and only while the layout is unlocked.
        if (_settings.LayoutLocked || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragTile = TileOf(sender as Visual);
        _dragStart = e.GetPosition(this);
        _dragging = false;
        // Capturing the pointer keeps move and release events coming to the title even after the
        // pointer leaves it during the drag.
        e.Pointer.Capture(sender as IInputElement);
        e.Handled = true;
    }

    private void TileTitle_PointerMoved(object? sender, PointerEventArgs e)
    {
        // The cursor is refreshed on every move so it reflects the current lock state.
        if (sender is InputElement el)
            el.Cursor = new Cursor(_settings.LayoutLocked ? StandardCursorType.Arrow : StandardCursorType.SizeAll);

        if (_dragTile == null) return;
        Point p = e.GetPosition(this);
        if (!_dragging)
        {
            // A press becomes a drag only once the pointer has moved 6 px or more on either axis.
            // A move of (5,5) is still a click, while (7,0) starts the drag and dims the tile.
            if (Math.Abs(p.X - _dragStart.X) < 6 && Math.Abs(p.Y - _dragStart.Y) < 6) return;
            _dragging = true;
            _dragTile.Opacity = 0.45;
        }

        // The position is taken relative to `BoardHost`, the coordinate space `HitTarget` uses for
        // tile rectangles and for placing the drop indicator.
        Point boardPos = e.GetPosition(BoardHost);
        _dropTarget = HitTarget(boardPos, (string)_dragTile.Tag!);
    }

    private void TileTitle_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The drag is finished before capture is released.
        EndDrag(true);
        e.Pointer.Capture(null);
    }

    /// <summary>
    /// `_dragTile` is cleared before anything else, so later pointer moves are ignored. The layout
    /// changes only if the threshold was passed and a target was found; with `apply` false the drag
    /// is dropped and only the visuals are reset.
    /// </summary>
    private void EndDrag(bool apply)
    {
        Border? dragged = _dragTile;
        _dragTile = null;
        DropIndicator.IsVisible = false;
        if (dragged == null) return;
        dragged.Opacity = 1;
        if (apply && _dragging && _dropTarget.target != null)
            ApplyDrop((string)dragged.Tag!, (string)_dropTarget.target.Tag!, _dropTarget.zone);
        _dragging = false;
        _dropTarget = (null, DropZone.None);
    }

    /// <summary>
    /// Finds the tile under `pos` and picks a zone from how close the pointer is to each edge. It
    /// also positions and labels the drop indicator, or hides it when there is no valid target.
    /// </summary>
    private (Border? target, DropZone zone) HitTarget(Point pos, string source)
    {
        foreach (Border tile in _tiles.Values)
        {
            // Hidden tiles have no parent after `BuildBoard`, so they are skipped.
            if (tile.Parent == null || !tile.IsVisible) continue;
            Point? topLeft = tile.TranslatePoint(new Point(0, 0), BoardHost);
            if (topLeft == null) continue;
            var rect = new Rect(topLeft.Value, tile.Bounds.Size);
            if (!rect.Contains(pos)) continue;
            // Hovering over the dragged tile itself gives no target.
            if ((string)tile.Tag! == source) { DropIndicator.IsVisible = false; return (null, DropZone.None); }

            // `fx` and `fy` are the pointer's fractional position inside the tile, from 0 to 1.
            // `min` is its distance to the nearest edge as a fraction of the tile size.
            double fx = (pos.X - rect.X) / rect.Width;
            double fy = (pos.Y - rect.Y) / rect.Height;
            double left = fx, right = 1 - fx, up = fy, down = 1 - fy;
            double min = Math.Min(Math.Min(left, right), Math.Min(up, down));

            DropZone zone;
            Rect indicator;
            // More than 0.22 from every edge is the central Swap area. Otherwise the nearest edge
            // decides the zone, with ties going to left, then right, then up. For example, fx 0.1
            // and fy 0.5 gives Before, and fx 0.5 and fy 0.9 gives Below.
            if (min > 0.22)
            {
                zone = DropZone.Swap;
                indicator = rect;
            }
            else if (min == left)
            {
                zone = DropZone.Before;
                indicator = new Rect(rect.X, rect.Y, rect.Width * 0.35, rect.Height);
            }
            else if (min == right)
            {
                zone = DropZone.After;
                indicator = new Rect(rect.Right - rect.Width * 0.35, rect.Y, rect.Width * 0.35, rect.Height);
            }
            else if (min == up)
            {
                zone = DropZone.Above;
                // Above and Below create a whole row, so their indicator spans the full board
                // width and is at least 28 px tall.
                indicator = new Rect(0, rect.Y, BoardHost.Bounds.Width, Math.Max(28, rect.Height * 0.3));
            }
            else
            {
                zone = DropZone.Below;
                double h = Math.Max(28, rect.Height * 0.3);
                indicator = new Rect(0, rect.Bottom - h, BoardHost.Bounds.Width, h);
            }

            Canvas.SetLeft(DropIndicator, indicator.X);
            Canvas.SetTop(DropIndicator, indicator.Y);
            DropIndicator.Width = Math.Max(0, indicator.Width);
            DropIndicator.Height = Math.Max(0, indicator.Height);
            DropLabel.Text = zone switch { DropZone.Swap => "Swap", DropZone.Before or DropZone.After => "Place here", _ => "New row" };
            DropIndicator.IsVisible = true;
            return (tile, zone);
        }
        DropIndicator.IsVisible = false;
        return (null, DropZone.None);
    }

    // ---------- Lock ----------

    private void LockButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The lock state is persisted immediately.
        _settings.LayoutLocked = !_settings.LayoutLocked;
        UpdateLockUi();
        _settings.Save();
    }

    private void UpdateLockUi()
    {
        LockButton.Content = _settings.LayoutLocked ? "Layout locked" : "Layout unlocked";
        ToolTip.SetTip(LockButton, _settings.LayoutLocked
            ? "Click to unlock, then drag panels by their titles to rearrange"
            : "Drag panels by their titles to rearrange. Click to lock.");

        // The drag hint is shown only while the layout is unlocked. The shortcut list follows it
        // either way.
        FooterHint.Text = (_settings.LayoutLocked ? "" : "Drag a panel by its title to rearrange · ")
            + "Space start/pause · R reset · F1–F9 presets · M message · O output · B blackout · F flash";
    }

    /// <summary>
    /// True until `FlashLength` has passed since the last `StartFlash`, so pressing flash again
    /// restarts the full period.
    /// </summary>
    private bool Flashing => DateTime.UtcNow - _flashStartUtc < FlashLength;
    private void StartFlash() { _flashStartUtc = DateTime.UtcNow; UpdateFlashButton(); }

    private void FlashButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => StartFlash();

    private void UpdateFlashButton()
    {
        bool f = Flashing;
        _flashUiOn = f;
        SetClass(FlashButton, "on", f);
        FlashText.Text = f ? "FLASHING" : "FLASH";
    }

    // ---------- Rendering ----------

    private DisplayFrame ScreenFrame()
    {
        DisplayFrame frame = _engine.Frame();
        // While flashing, the digits blink. They are hidden for the first 250 ms of every 500 ms:
        // at 730 ms elapsed, 730 % 500 = 230 hides them, and at 900 ms, 400 shows them.
        if (Flashing && (DateTime.UtcNow - _flashStartUtc).TotalMilliseconds % 500 < 250)
            frame.DigitsVisible = false;
        return frame;
    }

    private void RenderFrame()
    {
        DisplayFrame frame = ScreenFrame();
        // Nothing fires when the flash period runs out, so the render pass compares the cached
        // button state with `Flashing` and updates the button when they differ.
        if (_flashUiOn != Flashing) UpdateFlashButton(); // flash ended by itself

        bool message = _messageShown && _settings.ShowMessageLine;
        string text = MsgText.Trim();
        // The output window is drawn only while it exists and is visible. The message line is
        // passed only when a message is showing and the setting allows it.
        if (_output != null && _output.IsVisible)
            _output.Render(frame, text, message, _settings.ShowProgress, _blackout);

        // Each property is written only when its value changes, which avoids needless change
        // notifications every frame. The brush is compared by reference.
        if (BigDigits.Text != frame.Text) BigDigits.Text = frame.Text;
        IBrush digitBrush = DigitBrush(frame.Colour);
        if (!ReferenceEquals(BigDigits.Foreground, digitBrush)) BigDigits.Foreground = digitBrush;
        // "Hidden" digits are dimmed to 0.25 opacity rather than fully removed.
        BigDigits.Opacity = frame.DigitsVisible ? 1 : 0.25;

        if (frame.Progress is { } pct)
        {
            BigTrack.Opacity = 1;
            // The progress value is treated as a fraction of the track width. For example, a 400
            // px track at 0.25 gives a 100 px fill.
            BigFill.Width = Math.Max(0, BigTrack.Bounds.Width * pct);
            // A teal frame colour tints only the bar; the digits keep the plain text brush.
            BigFill.Background = frame.Colour == TimerColour.Teal ? OutputView.Teal : digitBrush;
        }
        else
        {
            BigTrack.Opacity = 0;
        }

        string clock = DateTime.Now.ToString("HH:mm:ss");
        if (ClockDigits.Text != clock) ClockDigits.Text = clock;
        // The end time is shown only when the engine reports one and the timer is not at zero.
        string endsAt = _engine.EndsAtLocal is { } ends && !frame.AtZero ? ends.ToString("HH:mm") : "--:--";
        if (ClockSub.Text != endsAt) ClockSub.Text = endsAt;

        UpdateStateLine(frame);
    }

    /// <summary>
    /// The status label follows a fixed priority: Clock mode, then overtime, then running at zero
    /// ("TIME UP"), then the plain run state.
    /// </summary>
    private void UpdateStateLine(DisplayFrame frame)
    {
        string title = _engine.Mode switch
        {
            TimerMode.Stopwatch => "ELAPSED",
            TimerMode.Clock => "OUTPUT: CLOCK",
            TimerMode.CountTo => "TIME TO TARGET",
            _ => "TIME REMAINING"
        };
        if (RemainingTitle.Text != title) RemainingTitle.Text = title;

        string sub = _engine.Mode switch
        {
            TimerMode.Countdown => "of " + TimerEngine.FormatSpan(_engine.Duration),
            TimerMode.CountTo => "to " + _engine.TargetLocal.ToString("HH:mm:ss") + (_engine.TargetLocal.Date != DateTime.Today ? " tmrw" : ""),
            TimerMode.Stopwatch => "stopwatch",
            _ => DateTime.Now.ToString("ddd d MMM", CultureInfo.CurrentCulture)
        };
        if (RemainingSub.Text != sub) RemainingSub.Text = sub;

        string label; string brushKey;
        if (_engine.Mode == TimerMode.Clock) { label = "CLOCK"; brushKey = "AccentTextBrush"; }
        else if (frame.IsOvertime) { label = "OVERTIME"; brushKey = "DigitRedBrush"; }
        else if (frame.AtZero && _engine.State == RunState.Running) { label = "TIME UP"; brushKey = "DigitRedBrush"; }
        else
        {
            switch (_engine.State)
            {
                case RunState.Running: label = "RUNNING"; brushKey = "AccentTextBrush"; break;
                case RunState.Paused: label = "PAUSED"; brushKey = "DigitAmberBrush"; break;
                default: label = "READY"; brushKey = "MutedBrush"; break;
            }
        }
        // `_lastState` caches the label, so the theme brush is looked up and applied only when the
        // label changes.
        if (_lastState != label)
        {
            _lastState = label;
            StateText.Text = label;
            IBrush b = AppTheme.Res(brushKey);
            StateText.Foreground = b;
            StateDot.Fill = b;
        }
    }

    private void UpdateControls()
    {
        TimerMode mode = _engine.Mode;
        // Start is available only in Countdown and Stopwatch. Pause is shown only when the engine
        // is running in one of those modes.
        bool runnable = mode == TimerMode.Countdown || mode == TimerMode.Stopwatch;
        StartButton.IsEnabled = runnable;
        ResetButton.IsEnabled = mode != TimerMode.Clock;
        JogGrid.IsEnabled = mode != TimerMode.Clock;

        bool running = _engine.State == RunState.Running && runnable;
        StartText.Text = running ? "PAUSE" : _engine.State == RunState.Paused ? "RESUME" : "START";
        StartIcon.Data = running ? PauseGeometry : PlayGeometry;

        bool setTimeEnabled = mode is TimerMode.Countdown or TimerMode.CountTo;
        // Every child of the set-time tile except its title is disabled and dimmed unless the mode
        // uses a duration or target.
        foreach (Control child in ((DockPanel)TileSetTime.Child).Children)
        {
            if (ReferenceEquals(child, SetTitle)) continue;
            child.IsEnabled = setTimeEnabled;
            child.Opacity = setTimeEnabled ? 1 : 0.4;
        }
        SetTitle.Text = mode == TimerMode.CountTo ? "SET TARGET TIME (24-HOUR)" : "SET DURATION";

        // The boxes are reloaded only when the mode differs from the one they were last filled
        // for, so values being edited survive repeated updates in the same mode.
        if (_setBoxesMode != mode) LoadSetBoxesFromEngine();

        SetClass(ModeCountdown, "selected", mode == TimerMode.Countdown);
        SetClass(ModeCountTo, "selected", mode == TimerMode.CountTo);
        SetClass(ModeStopwatch, "selected", mode == TimerMode.Stopwatch);
        SetClass(ModeClock, "selected", mode == TimerMode.Clock);
        UpdateOutputUi();
    }

    private void Mode_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A missing or unknown button tag selects Countdown.
        TimerMode mode = ((sender as Button)?.Tag as string) switch
        {
            "countto" => TimerMode.CountTo,
            "stopwatch" => TimerMode.Stopwatch,
            "clock" => TimerMode.Clock,
            _ => TimerMode.Countdown
        };
        SetMode(mode);
    }

    private void SetMode(TimerMode mode)
    {
        _engine.SetMode(mode);
        // Loading the boxes first records `_setBoxesMode`, so `UpdateControls` does not reload
        // them a second time.
        LoadSetBoxesFromEngine();
        UpdateControls();
    }

    // ---------- Set time ----------

    private void LoadSetBoxesFromEngine()
    {
        // Hours come from `TotalHours`, so a duration of 1 day 2 h 5 m shows "26" hours and "05"
        // minutes.
        TimeSpan t = _engine.Mode == TimerMode.CountTo ? _engine.TargetLocal.TimeOfDay : _engine.Duration;
        HoursBox.Text = ((int)t.TotalHours).ToString("00");
        MinutesBox.Text = t.Minutes.ToString("00");
        SecondsBox.Text = t.Seconds.ToString("00");
        _setBoxesMode = _engine.Mode;
    }

    private void StartButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _engine.Toggle();
    private void ResetButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => _engine.Reset();

    private void Nudge_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button b && int.TryParse(b.Tag?.ToString(), out int s)) Nudge(s);
    }

    /// <summary>
    /// Adds seconds to the current duration or target; Clock mode ignores it. A stopped countdown
    /// saves its new duration and a CountTo target is saved, both then shown in the boxes. A
    /// running countdown is adjusted without being saved.
    /// </summary>
    private void Nudge(int seconds)
    {
        if (_engine.Mode == TimerMode.Clock) return;
        _engine.Add(TimeSpan.FromSeconds(seconds));
        if (_engine.Mode == TimerMode.Countdown && _engine.State == RunState.Stopped)
        {
            _settings.DurationSeconds = (int)_engine.Duration.TotalSeconds;
            LoadSetBoxesFromEngine();
        }
        if (_engine.Mode == TimerMode.CountTo)
        {
            _settings.CountToTime = _engine.TargetLocal.ToString("HH:mm:ss");
            LoadSetBoxesFromEngine();
        }
    }

    private void LoadButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => LoadFromBoxes();

    private void SetBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { LoadFromBoxes(); e.Handled = true; return; }
        if (e.Key == Key.Up && sender is TextBox up) { Spin(up, 1); e.Handled = true; }
        else if (e.Key == Key.Down && sender is TextBox dn) { Spin(dn, -1); e.Handled = true; }
    }

    private void SetBox_Wheel(object? sender, Avalonia.Input.PointerWheelEventArgs e)
    {
        if (sender is TextBox box) { Spin(box, e.Delta.Y > 0 ? 1 : -1); e.Handled = true; }
    }

    private void Spin_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The tag needs at least three characters. The first picks the box ('h' hours, 'm'
        // minutes, anything else seconds), and the second is '+' for up or anything else for down.
        if (sender is not Button b || b.Tag is not string tag || tag.Length < 3) return;
        TextBox box = tag[0] == 'h' ? HoursBox : tag[0] == 'm' ? MinutesBox : SecondsBox;
        Spin(box, tag[1] == '+' ? 1 : -1);
    }

    private void Spin(TextBox box, int delta)
    {
        // Values wrap around: hours run 0–23 for a target or 0–99 for a duration, minutes and
        // seconds 0–59. For example, 59 + 1 becomes 00 and 00 − 1 becomes 59. Unreadable text
        // counts as 0.
        int max = box == HoursBox ? (_engine.Mode == TimerMode.CountTo ? 23 : 99) : 59;
        int v = (int.TryParse((box.Text ?? "").Trim(), out int n) ? n : 0) + delta;
        if (v > max) v = 0;
        if (v < 0) v = max;
        box.Text = v.ToString("00");
        // In CountTo or a stopped countdown, spinning applies at once, and focus stays in the box
        // so spinning can go on.
        if (_engine.Mode == TimerMode.CountTo || (_engine.Mode == TimerMode.Countdown && _engine.State == RunState.Stopped))
            LoadFromBoxes(keepFocus: true);
    }

    /// <summary>
    /// Unreadable text gives 0 and out-of-range values are clamped, so minutes "75" reads as 59.
    /// </summary>
    private static int BoxValue(TextBox b, int max) =>
        Math.Clamp(int.TryParse((b.Text ?? "").Trim(), out int n) ? n : 0, 0, max);

    private void LoadFromBoxes(bool keepFocus = false)
    {
        if (_engine.Mode == TimerMode.CountTo)
        {
            // A target is a time of day, so hours are capped at 23. Durations below allow up to 99
            // hours.
            var t = new TimeSpan(BoxValue(HoursBox, 23), BoxValue(MinutesBox, 59), BoxValue(SecondsBox, 59));
            _engine.LoadTarget(t);
            // The colons are escaped as `TimeSpan` custom formats require, giving the same
            // "HH:mm:ss" shape that `Nudge` stores.
            _settings.CountToTime = t.ToString(@"hh\:mm\:ss");
        }
        else
        {
            var t = new TimeSpan(BoxValue(HoursBox, 99), BoxValue(MinutesBox, 59), BoxValue(SecondsBox, 59));
            _engine.LoadDuration(t);
            _settings.DurationSeconds = (int)t.TotalSeconds;
        }
        // Refilling the boxes from the engine shows the clamped, zero-padded values that were
        // actually applied.
        LoadSetBoxesFromEngine();
        if (!keepFocus) FocusRoot();
    }

    // ---------- Presets ----------

    private void BuildPresets()
    {
        PresetGrid.Children.Clear();
        _presetButtons.Clear();
        for (int i = 0; i < 9; i++)
        {
            // C# `for` loops share one `i` across iterations, so each closure needs its own copy.
            // Without it, every button would act on index 9.
            int index = i;
            var time = new TextBlock { FontFamily = (FontFamily)this.FindResource("TimerFont")!, FontWeight = FontWeight.Bold, FontSize = 30 };
            var name = new TextBlock { Text = $"F{i + 1}", FontSize = 11, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(6, 4, 0, 0) };
            name.Bind(TextBlock.ForegroundProperty, this.GetResourceObservable("FaintBrush"));

            var grid = new Grid();
            grid.Children.Add(new Viewbox { Child = time, Margin = new Thickness(8, 12, 8, 6) });
            grid.Children.Add(name);

            var btn = new Button
            {
                Content = grid, Margin = new Thickness(3), MinHeight = 0, Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch,
            };
            ToolTip.SetTip(btn, $"Load (F{i + 1}). {Platform.ModKeyName}-click or right-click to save the current duration here.");
            btn.Click += (_, _) =>
            {
                // Click events carry no key modifiers, so this reads the modifiers last recorded
                // by `OnWindowPointerPressed`. Ctrl or Meta saves to the slot and a plain click
                // loads it.
                if ((_lastModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0) SavePreset(index);
                else LoadPreset(index);
            };
            var save = new MenuItem();
            save.Click += (_, _) => SavePreset(index);
            var menu = new ContextMenu
            {
                ItemsSource = new[] { save },
            };
            // The menu text is rebuilt each time the menu opens so it names the duration that
            // would be saved now.
            menu.Opening += (_, _) => save.Header = $"Save current duration ({TimerEngine.FormatSpan(_engine.Duration)}) to F{index + 1}";
            btn.ContextMenu = menu;
            _presetButtons.Add(btn);
            PresetGrid.Children.Add(btn);
        }
        // The time labels are filled in only after all nine buttons exist.
        RefreshPresetLabels();
    }

    private void OnWindowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Stores the modifiers for the preset click handlers. Pressing anywhere outside a text box
        // calls `FocusRoot`.
        _lastModifiers = e.KeyModifiers;
        if (!IsInsideTextBox(e.Source as Visual)) FocusRoot();
    }
}
