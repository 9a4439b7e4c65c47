/*
 * Checks the Settings dialog, the API details window it opens, and the settings file behind them.
 * OpenSettings clicks the panel's Settings button and Owned fetches the window that opened. Tests
 * then fill the dialog's fields, save or cancel, and read the result back through
 * AppSettings.Load, the panel's controls and HTTP calls. Other tests fill a fresh settings folder
 * with an old-location file, broken JSON or out-of-range values and check what Load makes of them.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace ZalveRel.Tests;

/// <summary>The Settings dialog, the API details window and the settings kept across restarts
/// (jobs 16, 17, 22).</summary>
public class SettingsTests
{
    /// <summary>
    /// Pending jobs run first so a window opened by the last click is already listed. Single throws
    /// if there is none or more than one of that type.
    /// </summary>
    private static T Owned<T>(Window owner) where T : Window
    {
        Dispatcher.UIThread.RunJobs();
        return owner.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>
    /// First throws if no button has that text.
    /// </summary>
    private static Button ButtonIn(Visual root, string content) =>
        root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);

    private static SettingsWindow OpenSettings(TestPanel p)
    {
        TestPanel.Click(ButtonIn(p.Window, "Settings"));
        return Owned<SettingsWindow>(p.Window);
    }

    [AvaloniaFact]
    public async Task Every_settings_field_is_saved_and_takes_effect()
    {
        using var p = TestPanel.Open();
        var dlg = OpenSettings(p);
        // The port comes from TestPanel.FreePort so the API listener can restart on it during the
        // test.
        int port = TestPanel.FreePort();
        dlg.ThemeCombo.SelectedIndex = 1;
        dlg.ZeroCombo.SelectedIndex = 2;
        // Duration text is parsed: 1:00 becomes 60 amber seconds and 15s becomes 15 red seconds,
        // as checked below.
        dlg.AmberBox.Text = "1:00";
        dlg.RedBox.Text = "15s";
        dlg.ProgressCheck.IsChecked = false;
        dlg.MessageLineCheck.IsChecked = false;
        dlg.PortBox.Text = port.ToString();
        dlg.AutoUpdateCheck.IsChecked = true;
        dlg.LockCheck.IsChecked = true;
        // Unchecking the Current time panel hides the Clock tile, so HiddenTiles becomes Clock
        // alone.
        dlg.PanelChecks.Children.OfType<CheckBox>().Single(c => c.Content as string == "Current time").IsChecked = false;
        TestPanel.Click(ButtonIn(dlg, "Save"));
        Dispatcher.UIThread.RunJobs();

        var s = AppSettings.Load();
        Assert.Equal((ThemeMode.Light, ZeroBehaviour.Hold, 60, 15), (s.Theme, s.AtZero, s.AmberSeconds, s.RedSeconds));
        Assert.Equal((false, false, port, true, true), (s.ShowProgress, s.ShowMessageLine, s.ApiPort, s.AutoCheckUpdates, s.LayoutLocked));
        Assert.Equal(["Clock"], s.HiddenTiles);

        Assert.True(AppTheme.IsLight);
        Assert.Null(p.Window.TileClock.Parent);
        Assert.Equal("Layout locked", p.Window.LockButton.Content);
        Assert.Equal($"HTTP API listening on :{port}", p.Window.ApiText.Text);
        // The new port answers, and 45 seconds lies between red at 15 and amber at 60, so the
        // colour is amber.
        var status = await new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/set/0:45");
        Assert.Contains("\"colour\":\"amber\"", status);
        Assert.Contains("\"show_progress\":false", status);
    }

    [AvaloniaFact]
    public void Cancel_changes_nothing_and_hiding_every_panel_is_refused()
    {
        using var p = TestPanel.Open();
        var dlg = OpenSettings(p);
        dlg.AmberBox.Text = "5:00";
        TestPanel.Click(ButtonIn(dlg, "Cancel"));
        Dispatcher.UIThread.RunJobs();
        Assert.Empty(p.Window.OwnedWindows);
        // Cancel leaves the amber threshold at its default of 120 seconds.
        Assert.Equal(120, AppSettings.Load().AmberSeconds);

        dlg = OpenSettings(p);
        foreach (var box in dlg.PanelChecks.Children.OfType<CheckBox>()) box.IsChecked = false;
        TestPanel.Click(ButtonIn(dlg, "Save"));
        // Saving with every panel unchecked opens a refusal owned by the dialog.
        var refusal = dlg.OwnedWindows.Single();
        Assert.Contains(refusal.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "At least one panel needs to stay visible.");
        ButtonIn(refusal, "OK").Focus();
        refusal.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
        // Enter on the focused OK closes the refusal, while the dialog stays open and nothing is
        // saved.
        Assert.Empty(dlg.OwnedWindows);
        Assert.True(dlg.IsVisible);
        Assert.Empty(AppSettings.Load().HiddenTiles);
        dlg.Close();
    }

    [AvaloniaFact]
    public async Task Api_details_list_every_command_with_a_copy_button()
    {
        using var p = TestPanel.Open();
        var dlg = OpenSettings(p);
        TestPanel.Click(ButtonIn(dlg, "API details…"));
        var info = Owned<ApiInfoWindow>(dlg);
        var copies = info.GetVisualDescendants().OfType<Button>().Where(b => b.Content as string == "Copy").ToList();
        Assert.Equal(21, copies.Count);

        // Each Copy button's tooltip holds the URL of its command; the one ending in /status is
        // picked.
        var status = copies.Single(b => (ToolTip.GetTip(b) as string)!.EndsWith("/status"));
        TestPanel.Click(status);
        Assert.Equal("Copied", status.Content);
        string url = (string)ToolTip.GetTip(status)!;
        Assert.Equal(url, await info.Clipboard!.TryGetTextAsync());
        // The host may be any name or address made of word characters and dots, but the port must
        // be this panel's.
        Assert.Matches($@"^http://[\w.]+:{p.Port}/status$", url);
        info.Close();
        dlg.Close();
    }

    [AvaloniaFact]
    public void Closing_keeps_the_settings_and_reopening_restores_them()
    {
        string file;
        using (var p = TestPanel.Open())
        {
            file = AppSettings.FilePath;
            p.Window.MessageInput.Text = "Back in five";
            TestPanel.Click(p.Window.PresetGrid.Children.OfType<Button>().ElementAt(1));
            p.Window.Position = new PixelPoint(100, 80);
        }
        // After closing, the settings folder holds only the settings file.
        Assert.Equal([file], Directory.GetFiles(Path.GetDirectoryName(file)!));
        using (var p = TestPanel.Reopen())
        {
            // The reopened panel gets back the preset load, the message text and the window
            // position.
            Assert.Equal(("02", "Back in five"), (p.Window.MinutesBox.Text, p.Window.MessageInput.Text));
            Assert.Equal(new PixelPoint(100, 80), p.Window.Position);
        }
    }

    [AvaloniaFact]
    public void Placement_is_restored_only_on_a_display_that_is_still_attached()
    {
        // 2000,100 lies on the second display. It is restored while that display is attached and
        // ignored once it is unplugged.
        Action<AppSettings> onSecond = s => (s.WinLeft, s.WinTop) = (2000, 100);
        using (var p = TestPanel.Open(onSecond, w => TwoDisplays.AttachTo(w)))
            Assert.Equal(new PixelPoint(2000, 100), p.Window.Position);
        using (var p = TestPanel.Open(onSecond, w => TwoDisplays.AttachTo(w).PlugSecond(false)))
            Assert.NotEqual(new PixelPoint(2000, 100), p.Window.Position);
    }

    [AvaloniaFact]
    public void Old_settings_are_migrated_once()
    {
        TestPanel.UseFreshSettingsFolder();
        // OldFilePath is a non-public static property, so reflection is used to reach it.
        var old = (string)typeof(AppSettings).GetProperty("OldFilePath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
        File.WriteAllText(old, "{\"DurationSeconds\": 90}");
        // The first Load takes 90 from the old file and writes the new one.
        Assert.Equal(90, AppSettings.Load().DurationSeconds);
        Assert.True(File.Exists(AppSettings.FilePath));

        File.WriteAllText(old, "{\"DurationSeconds\": 45}");
        // The new file now exists, so the changed old file is ignored and 90 stays.
        Assert.Equal(90, AppSettings.Load().DurationSeconds);
    }

    [AvaloniaFact]
    public void Settings_that_fail_to_load_fall_back_to_defaults()
    {
        TestPanel.UseFreshSettingsFolder();
        Directory.CreateDirectory(AppSettings.Folder);
        File.WriteAllText(AppSettings.FilePath, "{ not json");
        // Unreadable JSON gives the defaults, 600 seconds and port 8090.
        Assert.Equal((600, 8090), (AppSettings.Load().DurationSeconds, AppSettings.Load().ApiPort));

        File.WriteAllText(AppSettings.FilePath, "{\"ApiPort\": 70000, \"PresetSeconds\": [5], \"HiddenTiles\": null}");
        var s = AppSettings.Load();
        // Port 70000 is beyond the largest TCP port, 65535, so the default 8090 is used.
        Assert.Equal(8090, s.ApiPort);
        // A one-entry preset list keeps its 5 and is padded with the default presets for the
        // remaining eight places.
        Assert.Equal([5, 120, 300, 600, 900, 1200, 1800, 2700, 3600], s.PresetSeconds);
        // A null HiddenTiles comes back as an empty list, not null.
        Assert.Empty(s.HiddenTiles);
    }
}
