using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Xunit;

namespace ZalveRel.Tests;

/// <summary>
/// All tests sit in one class because they share SCREEN_TIMER_UPDATE_URL, and xunit runs
/// different classes in parallel.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    private const string Variable = "SCREEN_TIMER_UPDATE_URL";

    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string? _previousUrl = Environment.GetEnvironmentVariable(Variable);
    private readonly string _root;
    private readonly List<string> _staged = new();

    public UpdateServiceTests()
    {
        // Port 0 lets the system pick a free port; HttpListener can't do that itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        _root = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_root);
        _listener.Start();
        _ = Task.Run(ServeAsync);
        // No trailing slash, as a user might type it: the feed must still be looked for inside
        // the timer folder.
        Environment.SetEnvironmentVariable(Variable, _root + "timer");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Variable, _previousUrl);
        _listener.Close();
        foreach (var path in _staged) File.Delete(path);
    }

    [Fact]
    public async Task CheckAsync_OffersOnlyAVersionNewerThanTheRunningOne()
    {
        var current = UpdateService.CurrentVersion;
        // The feed writes three parts while the assembly has four; equal must not look newer.
        ServeFeed($"{current.Major}.{current.Minor}.{current.Build}", "", "files/ScreenTimer");
        Assert.Null(await UpdateService.CheckAsync());

        var newer = new Version(current.Major, current.Minor, current.Build + 1);
        ServeFeed(newer.ToString(), "Clearer digits.", "files/ScreenTimer");
        var info = await UpdateService.CheckAsync();

        Assert.NotNull(info);
        Assert.Equal(newer, info.Version);
        Assert.Equal("Clearer digits.", info.Notes);
        Assert.Equal(new Uri(_root + "timer/files/ScreenTimer"), info.Url);
    }

    [Fact]
    public async Task CheckAsync_ThrowsWhenTheFeedIsMissingOrUnreadable()
    {
        await Assert.ThrowsAsync<HttpRequestException>(UpdateService.CheckAsync);

        _files["/timer/latest.json"] = Encoding.UTF8.GetBytes("{\"version\": \"9.0.0\", ");
        await Assert.ThrowsAnyAsync<JsonException>(UpdateService.CheckAsync);
    }

    [Fact]
    public async Task DownloadAsync_SavesTheServedFileAndReportsProgressUpToOne()
    {
        var content = new byte[300_000];
        new Random(5).NextBytes(content);
        _files["/timer/ScreenTimer"] = content;
        var reports = new List<double>();
        var progress = new Recorder(reports);

        string staged = await UpdateService.DownloadAsync(
            new UpdateInfo(new Version(9, 0, 0), "", new Uri(_root + "timer/ScreenTimer")), progress);
        _staged.Add(staged);

        Assert.Equal(content, await File.ReadAllBytesAsync(staged));
        Assert.Equal(1.0, reports[^1]);
        Assert.All(reports, p => Assert.InRange(p, 0.0, 1.0));
        await Assert.ThrowsAsync<HttpRequestException>(() => UpdateService.DownloadAsync(
            new UpdateInfo(new Version(9, 0, 0), "", new Uri(_root + "timer/missing")), progress));
    }

    [AvaloniaFact]
    public async Task Check_now_offers_a_newer_version_on_the_update_button_and_says_when_it_cannot_check()
    {
        using var p = TestPanel.Open();
        TestPanel.Click(p.Window.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == "Settings"));
        Dispatcher.UIThread.RunJobs();
        var settings = p.Window.OwnedWindows.OfType<SettingsWindow>().Single();
        async Task<string?> CheckNow()
        {
            TestPanel.Click(settings.CheckNowButton);
            while (!settings.CheckNowButton.IsEnabled) await TestPanel.Tick(20);
            return settings.UpdateResult.Text;
        }

        Assert.StartsWith("Couldn't check for updates: ", await CheckNow());
        ServeFeed("2.0.5", "", "files/ScreenTimer");
        Assert.Equal("Screen Timer v2.0.5 is the latest version.", await CheckNow());
        Assert.False(p.Window.UpdateButton.IsVisible);

        ServeFeed("2.0.6", "Clearer digits.", "files/ScreenTimer");
        Assert.StartsWith("Version 2.0.6 is available.", await CheckNow());
        Assert.True(p.Window.UpdateButton.IsVisible);
        Assert.Equal("Update available · v2.0.6", p.Window.UpdateText.Text);
        Assert.StartsWith("Clearer digits.", (string)ToolTip.GetTip(p.Window.UpdateButton)!);
        settings.Close();

        // The automatic check stays quiet when it fails.
        _files.Clear();
        Assert.Equal("", await p.Window.CheckForUpdatesAsync(manual: false));
    }

    private void ServeFeed(string version, string notes, string url) =>
        _files["/timer/latest.json"] = JsonSerializer.SerializeToUtf8Bytes(new { version, notes, url });

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // the listener was closed at the end of a test
            var response = context.Response;
            if (_files.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                // A known length is what lets the download report progress along the way.
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body);
            }
            else response.StatusCode = 404;
            response.Close();
        }
    }

    /// <summary>
    /// Progress&lt;T&gt; reports on the thread pool, possibly after the download has returned, so
    /// a recorder that stores each report at once is used instead.
    /// </summary>
    private sealed class Recorder(List<double> reports) : IProgress<double>
    {
        public void Report(double value) => reports.Add(value);
    }
}
