/*
 * Checks single-instance start-up by running App's start logic on a bare desktop lifetime, with no
 * message loop. A first start gets MainWindow and exits on Shutdown. A helper thread then holds
 * the named mutex, and a second start must open another window whose owned dialog says the program
 * is already running. Closing that dialog with Enter must end the lifetime.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace ZalveRel.Tests;

/// <summary>Starting the program: one copy at a time (job 1).</summary>
public class AppTests
{
    private static ClassicDesktopStyleApplicationLifetime Start()
    {
        var desktop = new ClassicDesktopStyleApplicationLifetime { Args = [] };
        new App { ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();
        return desktop;
    }

    [AvaloniaFact]
    public void The_first_start_opens_the_panel_and_a_second_says_it_is_already_running_and_exits()
    {
        TestPanel.UseFreshSettingsFolder();
        var first = Start();
        Assert.IsType<MainWindow>(first.MainWindow);
        bool firstExited = false;
        first.Exit += (_, _) => firstExited = true;
        first.Shutdown();
        Assert.True(firstExited);

        // Another copy holds the single-instance mutex; a hold belongs to a thread.
        using var held = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        var other = new Thread(() =>
        {
            using var m = new Mutex(false, "SOLDAZAScreenTimer.SingleInstance");
            m.WaitOne();
            held.Set();
            release.Wait();
            m.ReleaseMutex();
        });
        other.Start();
        // Waiting here makes sure the mutex is held before the second start looks for it.
        held.Wait();
        try
        {
            var second = Start();
            bool exited = false;
            second.Exit += (_, _) => exited = true;
            Assert.IsNotType<MainWindow>(second.MainWindow);
            second.MainWindow!.Show();
            Dispatcher.UIThread.RunJobs();
            var info = second.MainWindow.OwnedWindows.Single();
            Assert.Contains(info.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Screen Timer is already running.");
            info.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            Dispatcher.UIThread.RunJobs();
            Assert.True(exited);
        }
        finally
        {
            // Only the thread that took the mutex can release it, so the helper is woken to do
            // that and is joined before the test ends.
            release.Set();
            other.Join();
        }
    }
}
