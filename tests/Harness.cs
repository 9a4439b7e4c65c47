using System.Net;
using System.Reflection;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ZalveRel.Tests.TestApp))]
// The tests share one UI thread and point the settings folder at their own temporary folder in
// turn, so they must not overlap.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ZalveRel.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>The control panel as the program opens it, with its settings in a temporary folder
/// and its API on a free loopback port.</summary>
internal sealed class TestPanel : IDisposable
{
    private static readonly HttpClient Http = new();

    public MainWindow Window { get; }
    public int Port { get; }

    private TestPanel(int port, Action<MainWindow>? beforeShow)
    {
        Port = port;
        Window = new MainWindow();
        beforeShow?.Invoke(Window);
        Window.Show();
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Opens a panel on a fresh settings folder, after <paramref name="setup"/> has
    /// changed the settings saved there.</summary>
    public static TestPanel Open(Action<AppSettings>? setup = null, Action<MainWindow>? beforeShow = null)
    {
        UseFreshSettingsFolder();
        var s = new AppSettings { ApiPort = FreePort(), AutoCheckUpdates = false };
        setup?.Invoke(s);
        s.Save();
        return new TestPanel(s.ApiPort, beforeShow);
    }

    /// <summary>Opens a panel again on the settings the last one left.</summary>
    public static TestPanel Reopen() => new(AppSettings.Load().ApiPort, null);

    /// <summary>The output window the panel drives, once it has made one.</summary>
    public OutputWindow? Output =>
        (OutputWindow?)typeof(MainWindow).GetField("_output", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Window);

    /// <summary>Lets the panel's 40 ms render timer run.</summary>
    public static async Task Tick(int ms = 60)
    {
        await Task.Delay(ms);
        Dispatcher.UIThread.RunJobs();
    }

    public static string UseFreshSettingsFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "screentimer-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        return dir;
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Presses and releases the mouse over the middle of <paramref name="c"/>, in whichever
    /// window holds it.</summary>
    public static void Click(Control c, RawInputModifiers mods = RawInputModifiers.None, MouseButton button = MouseButton.Left)
    {
        var top = TopLevel.GetTopLevel(c)!;
        // Input is hit-tested against what was last rendered, so a window just opened is rendered
        // first.
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Dispatcher.UIThread.RunJobs();
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value;
        top.MouseDown(p, button, mods);
        top.MouseUp(p, button, mods);
        Dispatcher.UIThread.RunJobs();
    }

    public void Key(Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        Window.KeyPress(key, mods, PhysicalKey.None, null);
        Window.KeyRelease(key, mods, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    public async Task<HttpResponseMessage> Send(string path, HttpMethod? method = null)
        => await Http.SendAsync(new HttpRequestMessage(method ?? HttpMethod.Get, $"http://127.0.0.1:{Port}{path}"));

    /// <summary>Sends a command and returns the status JSON it answers with.</summary>
    public async Task<JsonElement> Api(string path)
    {
        var r = await Send(path);
        return JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement;
    }

    public void Dispose()
    {
        Window.Close();
        Dispatcher.UIThread.RunJobs();
    }
}
