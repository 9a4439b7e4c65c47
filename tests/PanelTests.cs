/*
 * Drives the control panel as a user would in a headless Avalonia window: typing into the time
 * boxes, clicking buttons, turning the wheel, pressing keys. It then checks the panel's texts,
 * classes and brushes and, through p.Api, the JSON from the HTTP status. TestPanel.Tick lets the
 * display catch up before a check. Spin finds a spin button by its Tag and Middle gives a
 * control's centre in window coordinates for wheel and right-click input. Some tests also read
 * AppSettings.Load to check that a change was saved.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Xunit;

namespace ZalveRel.Tests;

/// <summary>The control panel's own controls and keys (jobs 2–9, 13, 15, 23).</summary>
public class PanelTests
{
    /// <summary>
    /// Single throws unless exactly one button carries the tag, so a typo or a duplicated tag fails
    /// at once.
    /// </summary>
    private static Button Spin(MainWindow w, string tag) =>
        w.GetVisualDescendants().OfType<Button>().Single(b => b.Tag as string == tag);

    /// <summary>
    /// The point is converted into top's coordinates because the headless mouse methods take window
    /// points.
    /// </summary>
    private static Point Middle(Control c, TopLevel top) =>
        c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value;

    [AvaloniaFact]
    public async Task Countdown_is_set_in_the_boxes_and_started_paused_resumed_and_reset()
    {
        using var p = TestPanel.Open();
        var w = p.Window;
        // A fresh panel starts at 10 minutes.
        Assert.Equal(("00", "10", "00"), (w.HoursBox.Text, w.MinutesBox.Text, w.SecondsBox.Text));

        w.MinutesBox.Focus();
        // Enter in the focused minutes box loads 5:00; the tick then lets the big digits, subtext
        // and state text refresh.
        w.MinutesBox.Text = "05";
        p.Key(Key.Enter);
        await TestPanel.Tick();
        Assert.Equal(("05:00", "of 05:00", "READY"), (w.BigDigits.Text, w.RemainingSub.Text, w.StateText.Text));

        TestPanel.Click(w.StartButton);
        await TestPanel.Tick();
        Assert.Equal(("PAUSE", "RUNNING"), (w.StartText.Text, w.StateText.Text));
        // Either value passes because a second may go by between the click and the tick.
        Assert.Contains(w.BigDigits.Text, new[] { "05:00", "04:59" });
        // Once running, the clock subtext shows a time instead of --:-- and the progress fill has
        // a width.
        Assert.NotEqual("--:--", w.ClockSub.Text);
        Assert.True(w.BigFill.Width > 0);

        TestPanel.Click(w.StartButton);
        await TestPanel.Tick();
        Assert.Equal(("RESUME", "PAUSED"), (w.StartText.Text, w.StateText.Text));
        TestPanel.Click(w.StartButton);
        // No tick is needed here, since the Start text changes as the click is handled.
        Assert.Equal("PAUSE", w.StartText.Text);

        TestPanel.Click(w.ResetButton);
        await TestPanel.Tick();
        Assert.Equal(("START", "05:00", "READY"), (w.StartText.Text, w.BigDigits.Text, w.StateText.Text));

        // Spin buttons, the mouse wheel and Up/Down in a box load a stopped countdown at once.
        TestPanel.Click(Spin(w, "m+1"));
        // Starting from 00:05:00, the m+1 spin gives 00:06:00, one wheel notch up on the seconds
        // box gives 00:06:01, and Up in the hours box gives 01:06:01. The status then reports the
        // duration as 1:06:01.
        w.MouseWheel(Middle(w.SecondsBox, w), new Vector(0, 1));
        TestPanel.Click(w.HoursBox);
        await TestPanel.Tick();                // the box selects its text once it has focus
        p.Key(Key.Up);
        Assert.Equal(("01", "06", "01"), (w.HoursBox.Text, w.MinutesBox.Text, w.SecondsBox.Text));
        Assert.Equal("1:06:01", (await p.Api("/status")).GetProperty("duration").GetString());
    }

    [AvaloniaFact]
    public async Task Warnings_colour_the_digits_and_zero_does_what_at_zero_says()
    {
        using var p = TestPanel.Open();
        var w = p.Window;
        // At 2:00 the digits take the amber brush and at 0:30 the red one. Assert.Same checks they
        // are the theme's own resource instances, so a brush copy would fail.
        await p.Api("/set/2:00");
        Assert.Same(AppTheme.Res("DigitAmberBrush"), w.BigDigits.Foreground);
        await p.Api("/set/0:30");
        Assert.Same(AppTheme.Res("DigitRedBrush"), w.BigDigits.Foreground);

        await p.Api("/set/0:05?start");
        // Five seconds started, minus ten, goes past zero, so the status reads +00:00 with
        // overtime set.
        var s = await p.Api("/subtract?s=10");
        Assert.Equal(("+00:00", true), (s.GetProperty("display").GetString(), s.GetProperty("overtime").GetBoolean()));
        Assert.Equal("OVERTIME", w.StateText.Text);

        s = await p.Api("/atzero/hold");
        // Switching to hold while past zero shows 00:00 at once, with overtime cleared and at_zero
        // set.
        Assert.Equal(("00:00", false, true), (s.GetProperty("display").GetString(), s.GetProperty("overtime").GetBoolean(), s.GetProperty("at_zero").GetBoolean()));
        Assert.Equal("TIME UP", w.StateText.Text);
        await p.Api("/atzero/flash");
        p.Window.Close();
        // The flash route is saved as HoldFlash, and it is on disk once the window has closed.
        Assert.Equal(ZeroBehaviour.HoldFlash, AppSettings.Load().AtZero);
    }

    [AvaloniaFact]
    public async Task Count_to_counts_toward_the_time_in_the_boxes()
    {
        using var p = TestPanel.Open();
        var w = p.Window;
        TestPanel.Click(w.ModeCountTo);
        // Count-to mode retitles the set area, puts 19:00 in the boxes and disables Start.
        Assert.Equal(("SET TARGET TIME (24-HOUR)", "19", "00"), (w.SetTitle.Text, w.HoursBox.Text, w.MinutesBox.Text));
        Assert.False(w.StartButton.IsEnabled);

        var target = DateTime.Now.AddMinutes(2);
        (w.HoursBox.Text, w.MinutesBox.Text, w.SecondsBox.Text) = (target.ToString("HH"), target.ToString("mm"), target.ToString("ss"));
        TestPanel.Click(w.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Load"));
        await TestPanel.Tick();
        Assert.Equal("TIME TO TARGET", w.RemainingTitle.Text);
        // A target two minutes ahead shows 02:00, or 01:59 if a second has passed.
        Assert.Contains(w.BigDigits.Text, new[] { "02:00", "01:59" });

        var passed = DateTime.Now.AddMinutes(-1);
        (w.HoursBox.Text, w.MinutesBox.Text) = (passed.ToString("HH"), passed.ToString("mm"));
        w.HoursBox.Focus();
        p.Key(Key.Enter);
        await TestPanel.Tick();
        Assert.EndsWith(" tmrw", w.RemainingSub.Text);
        Assert.Equal(passed.ToString("HH:mm"), (await p.Api("/status")).GetProperty("ends_at").GetString()![..5]);
    }

    [AvaloniaFact]
    public async Task Stopwatch_counts_up_and_is_paused_and_reset()
    {
        using var p = TestPanel.Open();
        var w = p.Window;
        TestPanel.Click(w.ModeStopwatch);
        TestPanel.Click(w.StartButton);
        TestPanel.Click(w.JogGrid.Children.OfType<Button>().Single(b => b.Tag as string == "60"));
        await TestPanel.Tick();
        // The +60 jog adds a minute to the running stopwatch, so it reads 01:00 right after
        // starting.
        Assert.Equal(("ELAPSED", "01:00", "RUNNING"), (w.RemainingTitle.Text, w.BigDigits.Text, w.StateText.Text));
        TestPanel.Click(w.StartButton);
        TestPanel.Click(w.ResetButton);
        await TestPanel.Tick();
        Assert.Equal(("00:00", "READY"), (w.BigDigits.Text, w.StateText.Text));
    }

    [AvaloniaFact]
    public async Task Clock_shows_the_time_of_day_with_start_reset_and_jog_disabled()
    {
        using var p = TestPanel.Open();
        var w = p.Window;
        TestPanel.Click(w.ModeClock);
        await TestPanel.Tick();
        // Only the HH:mm part is compared, since the seconds move on.
        Assert.Equal(DateTime.Now.ToString("HH:mm"), w.BigDigits.Text![..5]);
        Assert.Equal((false, false, false), (w.StartButton.IsEnabled, w.ResetButton.IsEnabled, w.JogGrid.IsEnabled));
        Assert.Contains("selected", w.ModeClock.Classes);
        p.Key(Key.Up);
        // In clock mode Up does not jog: the duration stays at the default 10:00.
        Assert.Equal("10:00", (await p.Api("/status")).GetProperty("duration").GetString());
    }

    [AvaloniaFact]
    public async Task Jog_buttons_and_keys_add_and_remove_time()
    {
        using var p = TestPanel.Open();
        var w = p.Window;
        p.Key(Key.Up);
        p.Key(Key.Down, RawInputModifiers.Shift);
        p.Key(Key.OemPlus);
        p.Key(Key.Subtract, RawInputModifiers.Shift);
        TestPanel.Click(w.JogGrid.Children.OfType<Button>().Single(b => b.Tag as string == "-60"));
        // The two key presses, two shifted key presses and the -60 button together add 40 seconds
        // to the default 10:00, giving 10:40.
        Assert.Equal(("10", "40"), (w.MinutesBox.Text, w.SecondsBox.Text));
        Assert.Equal("10:40", (await p.Api("/status")).GetProperty("duration").GetString());
    }

    [AvaloniaFact]
    public async Task Presets_load_with_a_function_key_or_a_click_and_save_with_a_modifier_click_or_the_menu()
    {
        using var p = TestPanel.Open();
        var w = p.Window;
        var presets = w.PresetGrid.Children.OfType<Button>().ToList();
        p.Key(Key.F3);
        // F3 loads the third preset, which is 300 seconds by default, so the minutes box reads 05.
        Assert.Equal("05", w.MinutesBox.Text);

        // A Control-click stores the current 300 seconds into the first preset instead of loading
        // it.
        TestPanel.Click(presets[0], RawInputModifiers.Control);
        Assert.Equal(300, AppSettings.Load().PresetSeconds[0]);
        // A plain click on the second preset loads its default 120 seconds.
        TestPanel.Click(presets[1]);
        Assert.Equal("02", w.MinutesBox.Text);

        // The right-click menu saves the current duration (2:00) into preset 9.
        w.MouseDown(Middle(presets[8], w), MouseButton.Right);
        w.MouseUp(Middle(presets[8], w), MouseButton.Right);
        // Items[0] is expected to be the save entry, and its header names the current 02:00 and
        // F9, the ninth preset.
        var save = (MenuItem)presets[8].ContextMenu!.Items[0]!;
        Assert.Equal("Save current duration (02:00) to F9", save.Header);
        // The menu item's click event is raised directly rather than by clicking inside the popup.
        save.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
        var status = await p.Api("/status");
        // The first preset holds the earlier Control-click save and the ninth holds the menu save.
        Assert.Equal(["05:00", "02:00"], new[] { status.GetProperty("presets")[0].GetString()!, status.GetProperty("presets")[8].GetString()! });
    }

    [AvaloniaFact]
    public async Task Message_is_typed_shown_hidden_and_cleared()
    {
        using var p = TestPanel.Open();
        var w = p.Window;
        w.MessageInput.Focus();
        // KeyTextInput types into the focused box, and Enter then shows the message, which the
        // status confirms.
        w.KeyTextInput("WRAP UP");
        p.Key(Key.Enter);
        Assert.Equal("Hide message", w.MessageShowText.Text);
        var s = await p.Api("/status");
        Assert.Equal(("WRAP UP", true), (s.GetProperty("screen_message").GetString(), s.GetProperty("message_visible").GetBoolean()));

        p.Key(Key.M);
        Assert.Equal("Show message", w.MessageShowText.Text);
        TestPanel.Click(w.MessageShowButton);
        Assert.Equal("Hide message", w.MessageShowText.Text);
        TestPanel.Click(w.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Clear"));
        // Clear empties the input and hides the message.
        Assert.Equal(("", "Show message"), (w.MessageInput.Text, w.MessageShowText.Text));

        // A blank message is never shown.
        p.Key(Key.M);
        Assert.Equal("Show message", w.MessageShowText.Text);
    }

    [AvaloniaFact]
    public void Theme_switches_between_dark_and_light_and_the_board_follows()
    {
        using var p = TestPanel.Open();
        var w = p.Window;
        Assert.False(AppTheme.IsLight);
        TestPanel.Click(w.ThemeButton);
        Assert.True(AppTheme.IsLight);
        Assert.Equal("Dark mode", w.ThemeButton.Content);
        // After the switch the state text's brush is the light theme's MutedBrush instance, so the
        // board takes up the new theme's resources.
        Assert.Same(AppTheme.Res("MutedBrush"), w.StateText.Foreground);
        Assert.Equal(ThemeMode.Light, AppSettings.Load().Theme);
        TestPanel.Click(w.ThemeButton);
        Assert.False(AppTheme.IsLight);
    }

    [AvaloniaFact]
    public void Keyboard_shortcuts_act_unless_a_text_box_has_focus_and_escape_leaves_it()
    {
        using var p = TestPanel.Open();
        var w = p.Window;
        // With no text box focused, Space starts and then pauses, R resets, and the digit keys 1
        // to 4 choose the four modes.
        p.Key(Key.Space);
        Assert.Equal("PAUSE", w.StartText.Text);
        p.Key(Key.Space);
        Assert.Equal("RESUME", w.StartText.Text);
        p.Key(Key.R);
        Assert.Equal("START", w.StartText.Text);
        foreach (var (key, button) in new[] { (Key.D3, w.ModeStopwatch), (Key.D4, w.ModeClock), (Key.D2, w.ModeCountTo), (Key.D1, w.ModeCountdown) })
        {
            p.Key(key);
            Assert.Contains("selected", button.Classes);
        }

        w.MessageInput.Focus();
        // While the message box has focus, Space and O do nothing to the timer or the output.
        p.Key(Key.Space);
        p.Key(Key.O);
        Assert.Equal(("START", "Output off"), (w.StartText.Text, w.OutputButtonText.Text));
        p.Key(Key.Escape);
        // Escape takes focus off the text box, so the next Space starts the timer again.
        Assert.IsNotType<TextBox>(w.FocusManager!.GetFocusedElement());
        p.Key(Key.Space);
        Assert.Equal("PAUSE", w.StartText.Text);
    }
}
