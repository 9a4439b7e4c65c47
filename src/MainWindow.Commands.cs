/*
 * Carries out the main window's commands: it loads and saves presets, shows the message line,
 * applies the settings dialog, and places the output window across displays. It also checks for
 * and installs updates and answers HTTP API calls. All of these change the same window state:
 * _outputOn, _outputLost, _blackout, _messageShown and _settings. Most of them then call
 * UpdateOutputUi, UpdateControls or RenderFrame so the panel and the output stay in step. API
 * requests arrive on worker threads and are marshalled onto the UI thread by HandleApiFromThread.
 * HandleApi then routes each path to the same setters the buttons use and returns the status JSON.
 */
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZalveRel;

public partial class MainWindow
{
    /// <summary>
    /// Each preset button's content must be a Grid whose first child is a Viewbox wrapping a
    /// TextBlock, or the casts throw. The loop indexes PresetSeconds by button position, so that
    /// array needs at least as many entries as there are buttons.
    /// </summary>
    private void RefreshPresetLabels()
    {
        for (int i = 0; i < _presetButtons.Count; i++)
            ((TextBlock)((Viewbox)((Grid)_presetButtons[i].Content!).Children[0]).Child!).Text
                = TimerEngine.Format(_settings.PresetSeconds[i]);
    }

    /// <summary>
    /// An out-of-range index is ignored without error. Otherwise the engine gets the preset's
    /// duration and DurationSeconds records it, so the persisted duration matches what is loaded.
    /// The entry boxes and controls are refreshed afterwards. The API calls this with its 1–9
    /// number minus one.
    /// </summary>
    private void LoadPreset(int index)
    {
        if (index < 0 || index >= _settings.PresetSeconds.Length) return;
        _engine.LoadDuration(TimeSpan.FromSeconds(_settings.PresetSeconds[index]));
        _settings.DurationSeconds = _settings.PresetSeconds[index];
        LoadSetBoxesFromEngine();
        UpdateControls();
    }

    private void SavePreset(int index)
    {
        // The engine's duration is truncated to whole seconds, so 90.7 seconds is stored as 90.
        _settings.PresetSeconds[index] = (int)_engine.Duration.TotalSeconds;
        // The label is refreshed before saving, so the button shows the new value even if saving
        // fails.
        RefreshPresetLabels();
        _settings.Save();
    }

    // ══════════════════ MESSAGE ══════════════════

    private void MessageShowButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SetMessageShown(!_messageShown);

    private void MessageClear_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Clearing the text also hides the message, because a blank message cannot stay shown.
        MessageInput.Text = "";
        SetMessageShown(false);
    }

    private void MessageInput_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Return)
        {
            // Return both shows the message and sends focus back to the window root, so later key
            // presses reach the window's shortcuts instead of the text box.
            SetMessageShown(true);
            FocusRoot();
            // Marking the event handled stops OnWindowKeyDown from also treating this Return as a
            // shortcut.
            e.Handled = true;
        }
    }

    private void SetMessageShown(bool shown)
    {
        // A request to show is overridden when MsgText is blank or whitespace. The button can
        // therefore never be 'on' with nothing to display.
        _messageShown = shown && !string.IsNullOrWhiteSpace(MsgText);
        UpdateMessageButton();
    }

    private void UpdateMessageButton()
    {
        MessageShowText.Text = _messageShown ? "Hide message" : "Show message";
        SetClass(MessageShowButton, "on", _messageShown);
    }

    // ══════════════════ SETTINGS ══════════════════

    private async void Settings_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The dialog receives the live settings and engine, plus an update-check callback run with
        // manual = true so a failure comes back as a readable message. It also gets the API
        // address, whether the API is running, and the tile names.
        var dlg = new SettingsWindow(_settings, _engine, ApiInfoText(), _version,
            () => CheckForUpdatesAsync(true),
            $"http://{Platform.LocalIPv4() ?? "localhost"}:{_settings.ApiPort}/", _api.IsRunning, TileNames);
        // A false or cancelled result returns before any setting is touched, leaving everything as
        // it was.
        if (!await dlg.ShowDialog<bool>(this)) return;

        // The chained assignment keeps the engine and the saved settings on the same at-zero
        // behaviour.
        _engine.AtZero = _settings.AtZero = dlg.AtZero;
        _engine.AmberAt = dlg.AmberAt;
        _engine.RedAt = dlg.RedAt;
        // The amber and red thresholds are persisted as whole seconds, truncating any fraction.
        _settings.AmberSeconds = (int)dlg.AmberAt.TotalSeconds;
        _settings.RedSeconds = (int)dlg.RedAt.TotalSeconds;
        _settings.ShowProgress = dlg.ShowProgress;
        _settings.ShowMessageLine = dlg.ShowMessageLine;
        // This is computed before the settings are overwritten. The API is restarted only when it
        // was switched on or off or its port changed, because StartApi stops the listener first.
        bool apiChanged = dlg.ApiEnabled != _settings.ApiEnabled || dlg.ApiPort != _settings.ApiPort;
        _settings.ApiEnabled = dlg.ApiEnabled;
        _settings.ApiPort = dlg.ApiPort;
        if (apiChanged) StartApi();
        _settings.LayoutLocked = dlg.LayoutLocked;
        _settings.AutoCheckUpdates = dlg.AutoCheckUpdates;
        _settings.HiddenTiles = dlg.HiddenTiles;
        // The theme is reapplied only when the choice actually differs.
        if (dlg.ChosenTheme != _settings.Theme)
        {
            _settings.Theme = dlg.ChosenTheme;
            AppTheme.Apply(_settings.Theme);
        }
        // A reset replaces the layout before BuildBoard runs, so the board is rebuilt from the
        // default. BuildBoard runs on every accept so hidden tiles and the lock take effect.
        if (dlg.ResetLayoutRequested) _layout = DefaultLayout();
        BuildBoard();
        UpdateLockUi();
        UpdateOutputUi();
        // Saving comes last, so the file holds every value applied above.
        _settings.Save();
    }

    // ══════════════════ OUTPUT ══════════════════

    private void RefreshDisplays()
    {
        // While _suppressDisplay is set, DisplayCombo_SelectionChanged ignores the selection
        // changes this method makes itself. Without it, refilling the combo could overwrite
        // OutputDevice or move the live output.
        _displays = DisplayService.GetDisplays(this);
        _suppressDisplay = true;
        // The old list is cleared before the freshly enumerated one is assigned.
        DisplayCombo.ItemsSource = null;
        DisplayCombo.ItemsSource = _displays;
        // The saved device is matched by Key against the new list, not by object identity.
        var saved = DisplayService.Find(this, _settings.OutputDevice);
        var item = saved != null
            ? _displays.FirstOrDefault(d => d.Key == saved.Key) : null;
        // None picked yet, so put the output on the default output screen rather than leaving nothing chosen.
        if (item == null && !_outputOn)
        {
            var def = DisplayService.DefaultOutput(this);
            // When no default output screen is reported, the first listed display is used. An
            // empty list leaves item null.
            item = def != null ? _displays.FirstOrDefault(d => d.Key == def.Key) : _displays.FirstOrDefault();
            if (item != null) _settings.OutputDevice = item.Key;
        }
        // The item may be null, which leaves the combo with no selection.
        DisplayCombo.SelectedItem = item;
        _suppressDisplay = false;
    }

    private void DisplayCombo_DropDownOpened(object? sender, EventArgs e)
    {
        // Deliberately does NOT re-enumerate.
    }

    /// <summary>
    /// A user's choice is persisted at once and clears the lost flag. Live output moves to the new
    /// screen straight away.
    /// </summary>
    private void DisplayCombo_SelectionChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressDisplay) return;
        if (DisplayCombo.SelectedItem is DisplayInfo d)
        {
            _settings.OutputDevice = d.Key;
            _outputLost = false;
            if (_outputOn) ShowOutputOn(d);
            UpdateOutputUi();
        }
    }

    /// <summary>
    /// After re-enumerating, live output whose saved display has vanished is hidden and flagged
    /// lost. On a later change where the same Key is found again, it is shown again. That is the
    /// "returns when reconnected" behaviour in the status line.
    /// </summary>
    private void OnDisplaysChanged()
    {
        RefreshDisplays();
        if (!_outputOn) { UpdateOutputUi(); return; }

        var d = DisplayService.Find(this, _settings.OutputDevice);
        if (d == null)
        {
            HideOutput();
            _outputLost = true;
        }
        else
        {
            _outputLost = false;
            ShowOutputOn(d);
        }
        UpdateOutputUi();
    }

    private void OutputButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SetOutput(!_outputOn);

    private void BlackoutButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SetBlackout(!_blackout);

    private void OverlayButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        => SetOverlay(!_settings.OverlayOn);

    /// <summary>
    /// Setting the value it already has does nothing, so the window is not rebuilt or saved
    /// needlessly.
    /// </summary>
    private void SetOverlay(bool on)
    {
        if (_settings.OverlayOn == on) return;
        RememberOutputBounds(); // read the current way's bounds before changing mode
        _settings.OverlayOn = on;
        // The window is only re-placed when output is live on a present display. ShowOutputOn sees
        // the changed mode and recreates the window.
        if (_outputOn && !_outputLost)
        {
            var d = DisplayService.Find(this, _settings.OutputDevice);
            if (d != null) ShowOutputOn(d);
        }
        UpdateOutputUi();
        RenderFrame();
        // The overlay choice is persisted, unlike blackout.
        _settings.Save();
    }

    private void SetBlackout(bool on)
    {
        // Blackout lives only in memory and is not written to settings; the redraw applies it.
        _blackout = on;
        UpdateOutputUi();
        RenderFrame();
    }

    private void SetOutput(bool on)
    {
        _outputOn = on;
        // OutputOn is stored in settings here, but the file is not saved by this method.
        _settings.OutputOn = on;
        if (on)
        {
            // The saved device is tried first, then the combo's selection. If neither exists,
            // output is flagged on but lost and nothing is shown.
            var d = DisplayService.Find(this, _settings.OutputDevice) ?? SelectedDisplay;
            if (d == null) { _outputLost = true; }
            else { _outputLost = false; ShowOutputOn(d); }
        }
        else
        {
            // Turning output off always clears the lost flag.
            _outputLost = false;
            HideOutput();
        }
        UpdateOutputUi();
        RenderFrame();
    }

    /// <summary>Which presentation a screen gets right now.</summary>
    private OutputMode ModeFor(DisplayInfo d)
    {
        // Overlay mode wins regardless of which screen is chosen.
        if (_settings.OverlayOn) return OutputMode.Overlay;
        // On the panel's own screen the output is windowed; on any other screen it is fullscreen.
        var panel = DisplayService.DisplayOf(this);
        // Screens are compared by bounds. When the panel's own screen cannot be found, the primary
        // display is treated as the panel's screen. With a single monitor, the output is therefore
        // windowed.
        bool onPanelScreen = panel != null ? panel.Bounds == d.Bounds : d.Primary;
        return onPanelScreen ? OutputMode.Windowed : OutputMode.Fullscreen;
    }

    /// <summary>Put the output on a screen, rebuilding the window when its mode changes.</summary>
    private void ShowOutputOn(DisplayInfo d)
    {
        var mode = ModeFor(d);
        // The window is recreated only when the required mode differs from its current one and it
        // is currently on a display. Its bounds are remembered first, so the old mode's placement
        // is kept.
        if (_output is not null && _output.Mode != mode && _output.CurrentDisplay is not null)
        {
            RememberOutputBounds();
            _output.ForceClose();
            _output = null;
        }
        if (_output is null)
        {
            // The constructor flag decides whether the new window is built as an overlay.
            _output = new OutputWindow(mode == OutputMode.Overlay);
            // Shortcut keys pressed in the output window are forwarded, so the same shortcuts work
            // while it has focus.
            _output.ShortcutKey += e => HandleShortcut(e);
        }

        // Overlay and normal output keep separate saved rectangles. A NaN left or width means
        // nothing is saved yet, so null is passed.
        Rect? rect = mode == OutputMode.Overlay
            ? (double.IsNaN(_settings.OverlayLeft) || double.IsNaN(_settings.OverlayWidth) ? null : new Rect(
                _settings.OverlayLeft, _settings.OverlayTop, _settings.OverlayWidth, _settings.OverlayHeight))
            : (double.IsNaN(_settings.OutLeft) || double.IsNaN(_settings.OutWidth) ? null : new Rect(
                _settings.OutLeft, _settings.OutTop, _settings.OutWidth, _settings.OutHeight));
        _output.ShowOn(d, mode, rect);
        // Windowed output sits on the panel's screen. Activate is posted at Background priority so
        // the panel gets focus back after the output window has been shown.
        if (mode == OutputMode.Windowed)
            Dispatcher.UIThread.Post(() => Activate(), DispatcherPriority.Background);
    }

    /// <summary>Re-picks the output's mode when the panel has moved to another screen.</summary>
    private void CheckOutputWindowing()
    {
        // The panel's screen bounds are compared with the last ones seen, so repeated calls cost
        // little when nothing has moved.
        var screen = DisplayService.DisplayOf(this)?.Bounds;
        if (screen == _lastPanelScreen) return;
        // The last screen is recorded even when output is off, so the next comparison is against
        // the screen actually in use.
        _lastPanelScreen = screen;
        // The overlay is skipped because its mode does not depend on the panel's screen.
        if (!_outputOn || _outputLost || _output is null || _settings.OverlayOn) return;
        var d = DisplayService.Find(this, _settings.OutputDevice);
        if (d == null) return;
        if (ModeFor(d) != _output.Mode) ShowOutputOn(d);
    }

    private void UpdateOutputUi()
    {
        var sel = SelectedDisplay;

        SetClass(OutputButton, "on", _outputOn);
        // With output on, the button reads "Display lost" while the target is missing and "Output
        // on" otherwise.
        OutputButtonText.Text = _outputOn ? (_outputLost ? "Display lost" : "Output on") : "Output off";
        OutputDot.IsVisible = _outputOn;
        OutputDot.Fill = _outputLost ? OutputView.Amber : new SolidColorBrush(Color.FromRgb(0x3F, 0xE0, 0xC9));

        SetClass(BlackoutButton, "on", _blackout);
        BlackoutText.Text = _blackout ? "Blacked out" : "Blackout";

        SetClass(OverlayButton, "on", _settings.OverlayOn);

        // The status checks in order: off, then lost, then a selected display, then "Choose a
        // display". The mode suffix comes from the actual window, and a missing window adds
        // nothing.
        OutputStatus.Text = !_outputOn ? "Output off"
            : _outputLost ? "Display disconnected – returns when reconnected"
            : sel != null ? $"Live on Display {sel.Index}" + (_output?.Mode switch
                {
                    OutputMode.Windowed => " (windowed)",
                    OutputMode.Overlay => " (overlay)",
                    _ => ""
                }) + (_blackout ? " · blacked out" : "")
            : "Choose a display";
        // Both the lost and blackout states draw attention in the amber brush.
        OutputStatus.Foreground = (_outputLost || _blackout)
            ? AppTheme.Res("DigitAmberBrush")
            : AppTheme.Res("FaintBrush");
    }

    // ══════════════════ UPDATES ══════════════════

    /// <summary>
    /// Installing an update replaces this file, which windows keeps locked while the program is running.
    /// So the program does the swap itself, and has to tidy up the previous version's executable on the next run.
    /// </summary>
    private void StartUpdateChecks()
    {
        // The leftover cleanup runs once at start-up and again 30 seconds later.
        UpdateService.CleanUpOldVersion();
        DispatcherTimer.RunOnce(UpdateService.CleanUpOldVersion, TimeSpan.FromSeconds(30));

        // The 6-hour timer runs whatever the setting, but each tick checks AutoCheckUpdates.
        // Turning automatic checks on or off in settings therefore takes effect without restarting
        // the timer.
        _updateTimer = new DispatcherTimer(TimeSpan.FromHours(6), DispatcherPriority.Background,
            async (_, _) => { if (_settings.AutoCheckUpdates) await CheckForUpdatesAsync(manual: false); });
        _updateTimer.Start();

        // First check a few seconds in, so it never holds up the window coming up.
        if (_settings.AutoCheckUpdates)
            DispatcherTimer.RunOnce(async () => await CheckForUpdatesAsync(manual: false), TimeSpan.FromSeconds(3));
    }

    /// <summary>Returns a message to show. A failed quiet check returns an empty one.</summary>
    public async Task<string> CheckForUpdatesAsync(bool manual)
    {
        // No check runs while an install is in progress, so _update cannot change under it.
        if (_updating) return "An update is already being installed.";
        try
        {
            var update = await UpdateService.CheckAsync();
            // A null result means up to date; it clears _update and hides the button.
            _update = update;
            UpdateUpdateButton();
            return update == null
                ? $"Screen Timer {_version} is the latest version."
                : $"Version {update.Version} is available. Use the Update button at the top of the window to install it.";
        }
        catch (Exception ex)
        {
            // A quiet background check that fails returns an empty string and leaves _update as it
            // was.
            return manual ? $"Couldn't check for updates: {ex.Message}" : "";
        }
    }

    private void UpdateUpdateButton()
    {
        // The button is hidden only when nothing is available and nothing is installing. During an
        // install it stays visible, with the text the click handler set.
        if (_update == null && !_updating) { UpdateButton.IsVisible = false; return; }
        UpdateButton.IsVisible = true;
        if (!_updating && _update != null)
        {
            UpdateText.Text = $"Update available · v{_update.Version}";
            ToolTip.SetTip(UpdateButton,
                (string.IsNullOrWhiteSpace(_update.Notes) ? "" : _update.Notes + "\n\n")
                + "Click to download and install. Screen Timer will restart.");
            UpdateButton.IsEnabled = true;
        }
    }

    private async void UpdateButton_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_update == null || _updating) return;
        // The update is captured once, so a background check that replaces _update while the
        // dialog is open does not change which version gets installed.
        var info = _update;
        // The extra warning appears when the timer is running or output is on.
        string warn = _engine.State == RunState.Running || _outputOn
            ? "\n\nThe timer is live. Screen Timer will close and reopen, so the output will "
              + "drop for a few seconds and the running timer will be reset."
            : "";
        if (!await Dialogs.Confirm(this, "Update Screen Timer",
                $"Download and install Screen Timer {info.Version}?{warn}" +
                (string.IsNullOrWhiteSpace(info.Notes) ? "" : "\n\nWhat's new: " + info.Notes),
                "Update", "Cancel"))
            return;

        // The flag is set before downloading, so the periodic check refuses to run and a second
        // click returns early.
        _updating = true;
        UpdateButton.IsEnabled = false;
        UpdateText.Text = "Downloading…";
        try
        {
            // The Progress is created on the UI thread, so its reports are posted back there. A
            // fraction such as 0.42 is shown as a whole percentage.
            var progress = new Progress<double>(p => UpdateText.Text = $"Downloading… {p:P0}");
            var staged = await UpdateService.DownloadAsync(info, progress);
            UpdateText.Text = "Installing…";
            // Everything is saved before Install, and then both windows are closed.
            SaveAll();
            UpdateService.Install(staged);
            _output?.ForceClose();
            Close();
        }
        catch (Exception ex)
        {
            // After a failure the flag and button are reset so the user can retry. The error text
            // goes into the tooltip.
            _updating = false;
            UpdateButton.IsEnabled = true;
            UpdateText.Text = "Update failed · retry";
            ToolTip.SetTip(UpdateButton, ex.Message);
            // A Win32Exception is reported as a declined administrator permission. Any other
            // exception shows its own message.
            string why = ex is System.ComponentModel.Win32Exception
                ? "The update needs administrator permission to replace Screen Timer in its folder, and that was declined."
                : ex.Message;
            await Dialogs.Info(this, "Update Screen Timer",
                "The update couldn't be installed.\n\n" + why);
        }
    }

    // ══════════════════ API ══════════════════

    private void StartApi()
    {
        // The listener is always stopped first, so a port change rebinds cleanly. UpdateApiUi then
        // reads whether Start actually succeeded.
        _api.Stop();
        if (_settings.ApiEnabled) _api.Start(_settings.ApiPort);
        UpdateApiUi();
    }

    private string ApiInfoText()
    {
        if (!_api.IsRunning) return "The API is currently off.";
        // When no local IPv4 address is found, localhost is used instead.
        return $"http://{Platform.LocalIPv4() ?? "localhost"}:{_api.Port}/";
    }

    private void UpdateApiUi()
    {
        // There are three states: disabled, listening, and enabled but not running. The last shows
        // the server's LastError.
        if (!_settings.ApiEnabled)
        {
            ApiDot.Fill = new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66));
            ApiText.Text = "HTTP API off";
            FooterApi.Text = "Web API: off";
            return;
        }
        if (_api.IsRunning)
        {
            ApiDot.Fill = OutputView.Teal;
            ApiText.Text = $"HTTP API listening on :{_api.Port}";
            FooterApi.Text = $"Browser: http://{Platform.LocalIPv4() ?? "localhost"}:{_api.Port}  (/view · /control)";
            ToolTip.SetTip(FooterApi,
                "Open /view on an iPad or spare screen for the show screen, or /control for the remote. "
                + "Companion uses the same address.");
        }
        else
        {
            ApiDot.Fill = AppTheme.Res("DigitRedBrush");
            ApiText.Text = "HTTP API error – " + _api.LastError;
            FooterApi.Text = "Web API: not running";
        }
    }

    // The API server calls in from worker threads. Every UI touch goes through the UI thread.

    private (int Code, string Type, string Body) HandleApiFromThread(string path, Dictionary<string, string> q)
    {
        // Invoke blocks the worker thread until the handler has run on the UI thread. Any
        // exception becomes a 500 JSON error, so the server always gets a response.
        try { return Dispatcher.UIThread.Invoke(() => HandleApi(path, q)); }
        catch (Exception ex) { return (500, "application/json", JsonSerializer.Serialize(new { error = ex.Message })); }
    }

    private (int Code, string Type, string Body) HandleApi(string path, Dictionary<string, string> q)
    {
        // Example: "/set/5:00" splits into ["set", "5:00"], so cmd is "set" and arg is "5:00".
        // Further segments are ignored, and an empty path shows the help text.
        var seg = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        string cmd = seg.Length > 0 ? seg[0] : "";
        string arg = seg.Length > 1 ? seg[1] : "";

        switch (cmd)
        {
            case "api":
            case "help":
            case "":
                return (200, "text/plain", HelpText());

            // Status changes nothing and falls through to the shared tail that returns the state.
            case "status": break;

            case "start": _engine.Start(); break;
            case "stop":
            case "pause": _engine.Pause(); break;
            case "toggle": _engine.Toggle(); break;
            case "reset": _engine.Reset(); break;

            case "add": Nudge(Seconds("s", 60, q)); break;
            case "remove":
            // Subtracting uses the same amount as adding, negated.
            case "subtract": Nudge(-Seconds("s", 60, q)); break;

            case "set":
            {
                // A duration in the path takes priority over the t query value.
                string? dur = arg != "" ? arg : (q.TryGetValue("t", out var t) ? t : null);
                TimeSpan span;
                if (dur != null)
                {
                    if (!TimerEngine.TryParseDuration(dur, out span))
                        return (400, "application/json", Err("Could not read the duration"));
                }
                else
                {
                    // Missing or unparseable h, m or s count as 0, so a bare /set loads a zero
                    // duration. The TimeSpan constructor carries overflow, so m=90 becomes
                    // 1:30:00.
                    int h = q.TryGetValue("h", out var sh) && int.TryParse(sh, out var ph) ? ph : 0;
                    int m = q.TryGetValue("m", out var sm) && int.TryParse(sm, out var pm) ? pm : 0;
                    int s = q.TryGetValue("s", out var ss) && int.TryParse(ss, out var ps) ? ps : 0;
                    span = new TimeSpan(h, m, s);
                }
                _engine.LoadDuration(span);
                _settings.DurationSeconds = (int)span.TotalSeconds;
                LoadSetBoxesFromEngine();
                // Only the presence of the start key matters; its value is ignored.
                if (q.ContainsKey("start")) _engine.Start();
                break;
            }
            case "preset":
            {
                // Presets are numbered 1–9 over the API and converted to the zero-based index.
                string? n = arg != "" ? arg : (q.TryGetValue("n", out var pn) ? pn : "");
                if (!int.TryParse(n, out int i) || i < 1 || i > 9)
                    return (400, "application/json", Err("Preset must be 1–9"));
                LoadPreset(i - 1);
                if (q.ContainsKey("start")) _engine.Start();
                break;
            }

            case "countto": // /countto/19:30
            {
                string? t = arg != "" ? arg : (q.TryGetValue("t", out var tt) ? tt : "");
                if (!TimerEngine.TryParseTimeOfDay(t, out var tod))
                    return (400, "application/json", Err("Time must be HH:MM or HH:MM:SS"));
                _engine.LoadTarget(tod);
                // The target time of day is also persisted as CountToTime.
                _settings.CountToTime = tod.ToString("hh\\:mm\\:ss");
                LoadSetBoxesFromEngine();
                break;
            }

            case "mode": // /mode/countdown, /mode/countto, /mode/stopwatch, /mode/clock
            {
                // Several aliases map to each mode; an unrecognised name becomes null and is
                // rejected.
                var mode = arg switch { "countdown" => TimerMode.Countdown, "countto" or "count-to" or "target" => TimerMode.CountTo, "stopwatch" or "countup" => TimerMode.Stopwatch, "clock" or "time" => TimerMode.Clock, _ => (TimerMode?)null };
                if (mode is null) return (400, "application/json", Err("Mode must be countdown, countto, stopwatch or clock"));
                SetMode(mode.Value);
                break;
            }

            case "message":
            {
                // Sub-commands in the path are checked before the text query, so
                // /message/show?text=… ignores the text.
                if (arg == "show") { SetMessageShown(true); break; }
                if (arg == "hide") { SetMessageShown(false); break; }
                if (arg == "toggle") { SetMessageShown(!_messageShown); break; }
                if (arg == "clear") { MessageInput.Text = ""; SetMessageShown(false); break; }
                if (q.TryGetValue("text", out var text))
                {
                    // Text is cut to its first 80 characters. It is shown unless show=0 is given.
                    MessageInput.Text = text.Length > 80 ? text[..80] : text;
                    SetMessageShown(!q.TryGetValue("show", out var sh) || sh != "0");
                    break;
                }
                return (400, "application/json", Err("Use /message?text=…, /message/show, /message/hide, /message/toggle or /message/clear"));
            }

            case "output":
                if (arg == "on") { SetOutput(true); break; }
                if (arg == "off") { SetOutput(false); break; }
                if (arg == "toggle") { SetOutput(!_outputOn); break; }
                // Unlike overlay and blackout, output has no default toggle, so an empty argument
                // is rejected.
                return (400, "application/json", Err("Use /output/on, /output/off or /output/toggle"));

            case "flash":
                StartFlash();
                break;
            case "overlay":
                if (arg == "on") { SetOverlay(true); break; }
                if (arg == "off") { SetOverlay(false); break; }
                // An empty argument toggles, the same as "toggle".
                if (arg == "toggle" || arg == "") { SetOverlay(!_settings.OverlayOn); break; }
                return (400, "application/json", Err("Use /overlay/on, /overlay/off or /overlay/toggle"));
            case "blackout":
                if (arg == "on") { SetBlackout(true); break; }
                if (arg == "off") { SetBlackout(false); break; }
                if (arg == "toggle" || arg == "") { SetBlackout(!_blackout); break; }
                return (400, "application/json", Err("Use /blackout/on, /blackout/off or /blackout/toggle"));
            case "atzero":
            {
                // The API word "flash" selects HoldFlash.
                ZeroBehaviour? behaviour = arg switch { "overtime" => ZeroBehaviour.Overtime, "flash" => ZeroBehaviour.HoldFlash, "hold" => ZeroBehaviour.Hold, _ => null };
                if (behaviour is null) return (400, "application/json", Err("Use /atzero/overtime, /atzero/flash or /atzero/hold"));
                _engine.AtZero = _settings.AtZero = behaviour.Value;
                break;
            }

            default:
                // Unknown commands return before the shared tail, so nothing is redrawn.
                return (404, "application/json", Err("Unknown command. GET / for the list."));
        }

        // Every successful command, including status, refreshes the controls, redraws, and answers
        // with the full status.
        UpdateControls();
        RenderFrame();
        return (200, "application/json", StatusJson());
    }

    private string StatusJson()
    {
        // The fields are read from one ScreenFrame snapshot so they agree with each other. The
        // anonymous property names become the JSON keys exactly as written.
        var f = ScreenFrame();
        var d = SelectedDisplay;
        return JsonSerializer.Serialize(new
        {
            mode = _engine.Mode.ToString().ToLowerInvariant(),
            state = _engine.State.ToString().ToLowerInvariant(),
            display = f.Text,
            colour = f.Colour.ToString().ToLowerInvariant(),
            overtime = f.IsOvertime,
            at_zero = f.AtZero,
            remaining_seconds = _engine.Mode is TimerMode.Countdown or TimerMode.CountTo ? Math.Round(f.SignedSeconds, 1) : (double?)null,
            elapsed_seconds = _engine.Mode == TimerMode.Stopwatch ? Math.Round(f.SignedSeconds, 1) : (double?)null,
            duration = TimerEngine.FormatSpan(_engine.Duration),
            ends_at = _engine.EndsAtLocal?.ToString("HH:mm:ss"),
            message = MsgText,
            message_visible = _messageShown,
            output_on = _outputOn,
            output_display = d?.Index,
            output_disconnected = _outputLost,
            blackout = _blackout,
            overlay = _settings.OverlayOn,
            flashing = Flashing,
            digits_visible = f.DigitsVisible,
            progress = f.Progress is { } p ? Math.Round(p, 4) : (double?)null,
            show_progress = _settings.ShowProgress,
            screen_message = _messageShown && _settings.ShowMessageLine ? MsgText.Trim() : "",
            presets = _settings.PresetSeconds.Select(p => TimerEngine.Format(p)).ToArray(),
            version = _version,
            time = DateTime.Now.ToString("HH:mm:ss"),
        });
    }

    /// <summary>
    /// The help text is fixed and not built from HandleApi's switch, so it must be edited alongside
    /// that switch.
    /// </summary>
    private static string HelpText()
    {
        var b = new StringBuilder();
        b.AppendLine("Screen Timer – HTTP API");
        b.AppendLine("All commands accept GET or POST and return the status as JSON.");
        b.AppendLine();
        b.AppendLine("/view                       the show screen in a browser (iPad, spare screen)");
        b.AppendLine("/control                    remote control in a browser");
        b.AppendLine();
        b.AppendLine("/status                     current state (JSON)");
        b.AppendLine("/start  /pause  /toggle  /reset");
        b.AppendLine("/add?s=60                   add time (s accepts 60, 1:00, 1m)");
        b.AppendLine("/subtract?s=10              remove time");
        b.AppendLine("/set/5:00  or  /set?m=5     load a countdown (add &start to start it)");
        b.AppendLine("/preset/1 … /preset/9       load a preset (add ?start to start it)");
        b.AppendLine("/countto/19:30              count down to a time of day");
        b.AppendLine("/mode/countdown | countto | stopwatch | clock");
        b.AppendLine("/message?text=WRAP%20UP     set and show a message (&show=0 to set only)");
        b.AppendLine("/message/show | hide | toggle | clear");
        b.AppendLine("/output/on | off | toggle");
        b.AppendLine("/blackout/on | off | toggle");
        b.AppendLine("/overlay/on | off | toggle   transparent, always-on-top time only (e.g. over Presenter View)");
        b.AppendLine("/flash                      flash the time twice a second for 5 seconds");
        b.AppendLine("/atzero/overtime | flash | hold");
        return b.ToString();
    }

    // ══════════════════ KEYS ══════════════════

    private void OnWindowKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Events already handled, such as Return in the message box, are not passed on as
        // shortcuts.
        if (!e.Handled) HandleShortcut(e);
    }
}
