/*
 * Checks the output window that shows the timer on a display other than the panel's.
 * OpenOnTwoDisplays opens the panel with TwoDisplays attached and returns both, so a test can
 * later unplug and replug the second display. Tests drive the output through keys, panel controls,
 * the display combo and HTTP calls made with p.Api. They run pending dispatcher jobs before
 * reading the output's mode, position, visibility and view parts, and the panel's status texts.
 */
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Xunit;

namespace ZalveRel.Tests;

/// <summary>The output window on a chosen display (jobs 10–13).</summary>
public class OutputTests
{
    private static (TestPanel, TwoDisplays) OpenOnTwoDisplays(Action<AppSettings>? setup = null)
    {
        // Filled in by the window hook passed to Open; it stays null if that hook does not run.
        TwoDisplays displays = null!;
        var panel = TestPanel.Open(setup, w => displays = TwoDisplays.AttachTo(w));
        return (panel, displays);
    }

    [AvaloniaFact]
    public void Output_goes_fullscreen_on_another_display_and_windowed_on_the_panels_own()
    {
        // A deconstructed tuple cannot be a using declaration, so the panel is bound to p and then
        // disposed through _p.
        var (p, _) = OpenOnTwoDisplays();
        using var _p = p;
        var w = p.Window;
        // With nothing chosen yet, the output goes to the display the panel is not on.
        Assert.Equal(2, ((DisplayInfo)w.DisplayCombo.SelectedItem!).Index);

        // With the O key the output goes live on display 2; the expected position 1920,0 is that
        // display's top-left corner in this fixture.
        p.Key(Key.O);
        Assert.Equal((OutputMode.Fullscreen, new PixelPoint(1920, 0), true), (p.Output!.Mode, p.Output.Position, p.Output.IsVisible));
        Assert.Equal("Live on Display 2", w.OutputStatus.Text);

        // Choosing index 0, the panel's own display, keeps the output live but windowed, and the
        // status text says so.
        w.DisplayCombo.SelectedIndex = 0;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(OutputMode.Windowed, p.Output!.Mode);
        Assert.Equal("Live on Display 1 (windowed)", w.OutputStatus.Text);

        // Turning the output off hides the window and changes the button text to Output off.
        Click(w.OutputButton);
        Assert.False(p.Output!.IsVisible);
        Assert.Equal("Output off", w.OutputButtonText.Text);
    }

    private static void Click(Avalonia.Controls.Control c) => TestPanel.Click(c);

    [AvaloniaFact]
    public async Task An_unplugged_display_shows_lost_and_the_output_returns_when_it_is_back()
    {
        var (p, displays) = OpenOnTwoDisplays();
        using var _p = p;
        await p.Api("/output/on");

        // After unplugging display 2 the output is hidden and reported as disconnected, both in
        // the button text and in the HTTP status. Once the display is back, the output reappears
        // at 1920,0 with no further command.
        displays.PlugSecond(false);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Display lost", p.Window.OutputButtonText.Text);
        Assert.False(p.Output!.IsVisible);
        Assert.True((await p.Api("/status")).GetProperty("output_disconnected").GetBoolean());

        displays.PlugSecond(true);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Output on", p.Window.OutputButtonText.Text);
        Assert.Equal((true, new PixelPoint(1920, 0)), (p.Output!.IsVisible, p.Output.Position));
    }

    [AvaloniaFact]
    public async Task Moving_the_panel_onto_the_outputs_display_makes_the_output_windowed()
    {
        var (p, _) = OpenOnTwoDisplays();
        using var _p = p;
        await p.Api("/output/on");
        Assert.Equal(OutputMode.Fullscreen, p.Output!.Mode);

        // The point 2100,100 lies on display 2, which starts at x 1920, so the panel now shares
        // the output's display and the output has to drop to windowed mode.
        p.Window.Position = new PixelPoint(2100, 100);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(OutputMode.Windowed, p.Output!.Mode);
    }

    [AvaloniaFact]
    public void Blackout_turns_the_output_black()
    {
        var (p, _) = OpenOnTwoDisplays();
        using var _p = p;
        p.Key(Key.O);
        p.Key(Key.B);
        // Blackout hides the view's root while the output window itself stays up, and a second B
        // brings the root back.
        Assert.False(p.Output!.View.Root.IsVisible);
        Assert.Equal("Blacked out", p.Window.BlackoutText.Text);
        Assert.EndsWith("· blacked out", p.Window.OutputStatus.Text);
        p.Key(Key.B);
        Assert.True(p.Output!.View.Root.IsVisible);
    }

    [AvaloniaFact]
    public async Task Overlay_is_a_transparent_topmost_time_that_keeps_its_own_bounds()
    {
        var (p, _) = OpenOnTwoDisplays();
        using var _p = p;
        await p.Api("/output/on");
        Click(p.Window.OverlayButton);
        var overlay = p.Output!;
        // In overlay mode the output is topmost with a transparent background and no progress
        // track.
        Assert.Equal((OutputMode.Overlay, true), (overlay.Mode, overlay.Topmost));
        Assert.Equal(Brushes.Transparent, overlay.Background);
        Assert.False(overlay.View.ProgressTrack.IsVisible);
        // Top-right corner of display 2: 26% of its width, 2% margin.
        Assert.Equal(new PixelPoint(3840 - 537, 38), overlay.Position);

        // Once settled, a move by the user is kept for the overlay alone.
        await TestPanel.Tick(450);
        // The move comes after the wait above, so it counts as the user's. Switching the overlay
        // off gives fullscreen back, and switching it on again returns to 3000,200. In the saved
        // settings OverlayLeft and OverlayTop hold the move while OutLeft is still NaN, so the
        // fullscreen placement was not touched.
        overlay.Position = new PixelPoint(3000, 200);
        Dispatcher.UIThread.RunJobs();
        await p.Api("/overlay/off");
        Assert.Equal(OutputMode.Fullscreen, p.Output!.Mode);
        await p.Api("/overlay/on");
        Assert.Equal(new PixelPoint(3000, 200), p.Output!.Position);
        var saved = AppSettings.Load();
        Assert.Equal((3000, 200), (saved.OverlayLeft, saved.OverlayTop));
        Assert.True(double.IsNaN(saved.OutLeft));
    }

    [AvaloniaFact]
    public async Task Flash_blinks_the_time_and_the_message_shows_under_it()
    {
        var (p, _) = OpenOnTwoDisplays();
        using var _p = p;
        await p.Api("/output/on");
        // %20 in the query is a URL-encoded space, so the view shows WRAP UP.
        await p.Api("/message?text=WRAP%20UP");
        Assert.Equal("WRAP UP", p.Output!.View.Message.Text);
        // Opacity 1 means the message line is fully shown under the time.
        Assert.Equal(1, p.Output.View.MessageView.Opacity);

        p.Key(Key.F);
        Assert.Equal("FLASHING", p.Window.FlashText.Text);
        Assert.Contains("on", p.Window.FlashButton.Classes);
        // The digits blink twice a second.
        var seen = new HashSet<double>();
        // Twelve samples 50 ms apart span about 600 ms; with the digits blinking twice a second,
        // both opacity 0 and opacity 1 have to turn up. The loop's step awaits Tick after each
        // sample.
        for (int i = 0; i < 12; i++, await TestPanel.Tick(50)) seen.Add(p.Output.View.Digits.Opacity);
        Assert.Equal([0.0, 1.0], seen.Order());
        Assert.True((await p.Api("/status")).GetProperty("flashing").GetBoolean());
    }
}
