using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Xunit;

namespace ZalveRel.Tests;

/// <summary>The HTTP API and the browser pages it serves (jobs 18–20).</summary>
public class ApiTests
{
    /// <summary>
    /// Turns a status field into the text the steps compare against. A JSON null becomes null, and
    /// JsonElement.ToString gives true and false as "True" and "False", which is why the steps
    /// spell them that way.
    /// </summary>
    private static string? Text(JsonElement s, string name) =>
        s.GetProperty(name).ValueKind == JsonValueKind.Null ? null : s.GetProperty(name).ToString();

    [AvaloniaFact]
    public async Task Every_command_answers_with_the_status_by_get_or_post()
    {
        using var p = TestPanel.Open();
        // Each command, and what the status it answers with then says.
        var steps = new (string Path, string Field, string Value)[]
        {
            ("/set/5:00?start", "state", "running"),
            ("/pause", "state", "paused"),
            ("/toggle", "state", "running"),
            ("/stop", "state", "paused"),
            ("/start", "state", "running"),
            ("/reset", "display", "05:00"),
            ("/add?s=1m", "display", "06:00"),
            ("/subtract?s=0:30", "display", "05:30"),
            ("/remove", "display", "04:30"),
            ("/set?m=2&s=5", "duration", "02:05"),
            ("/preset/3?start", "state", "running"),
            ("/preset?n=1", "duration", "01:00"),
            ("/countto/19:30", "ends_at", "19:30:00"),
            ("/mode/stopwatch", "mode", "stopwatch"),
            ("/mode/clock", "mode", "clock"),
            ("/mode/countdown", "mode", "countdown"),
            ("/message?text=WRAP%20UP&show=0", "message_visible", "False"),
            ("/message/show", "screen_message", "WRAP UP"),
            ("/message/toggle", "message_visible", "False"),
            ("/message?text=BACK", "message_visible", "True"),
            ("/message/hide", "message_visible", "False"),
            ("/message/clear", "message", ""),
            ("/output/on", "output_on", "True"),
            ("/output/toggle", "output_on", "False"),
            ("/blackout/on", "blackout", "True"),
            ("/blackout", "blackout", "False"),
            ("/overlay/on", "overlay", "True"),
            ("/overlay/off", "overlay", "False"),
            ("/flash", "flashing", "True"),
            ("/atzero/hold", "at_zero", "False"),
            ("/status", "version", "v2.0.5"),
        };
        // Pairing the path with each value makes a failure name the command that went wrong.
        // /reset expects 05:00 because /set/5:00 loaded that duration. The jogs then go from 05:00
        // to 06:00 and back to 05:30, and a bare /remove is expected to take off one minute, down
        // to 04:30.
        foreach (var (path, field, value) in steps)
            Assert.Equal((path, value), (path, Text(await p.Api(path), field)));

        // A POST to the same path answers with the same JSON status. The command also reaches the
        // panel itself, whose minutes box then shows 01.
        var post = await p.Send("/set/1:00", HttpMethod.Post);
        Assert.Equal("application/json; charset=utf-8", post.Content.Headers.ContentType!.ToString());
        Assert.Contains("\"duration\":\"01:00\"", await post.Content.ReadAsStringAsync());
        Assert.Equal("01", p.Window.MinutesBox.Text);
    }

    [AvaloniaFact]
    public async Task Help_bad_arguments_unknown_commands_and_other_methods_each_get_their_answer()
    {
        using var p = TestPanel.Open();
        // Each help path answers with a plain-text listing that mentions the count-to command.
        foreach (var path in new[] { "/", "/help", "/api" })
        {
            var r = await p.Send(path);
            Assert.Equal("text/plain; charset=utf-8", r.Content.Headers.ContentType!.ToString());
            Assert.Contains("/countto/19:30", await r.Content.ReadAsStringAsync());
        }
        // Each of these is a known command whose argument is bad or missing, such as hour 25. Each
        // must get a 400 with a non-empty message.
        foreach (var path in new[] { "/preset/10", "/set/soon", "/countto/25:00", "/mode/later", "/message", "/output/maybe",
                                     "/blackout/x", "/overlay/x", "/atzero/never" })
        {
            var r = await p.Send(path);
            Assert.Equal((path, HttpStatusCode.BadRequest), (path, r.StatusCode));
            Assert.Equal("application/json; charset=utf-8", r.Content.Headers.ContentType!.ToString());
            Assert.True(JsonDocument.Parse(await r.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString()!.Length > 0);
        }
        var unknown = await p.Send("/nope");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Contains("Unknown command", await unknown.Content.ReadAsStringAsync());
        // A PUT is refused with 405, and the status still reads stopped, so the refused /start
        // changed nothing.
        var put = await p.Send("/start", HttpMethod.Put);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, put.StatusCode);
        Assert.Equal("stopped", (await p.Api("/status")).GetProperty("state").GetString());
    }

    [AvaloniaFact]
    public void A_port_in_use_is_shown()
    {
        // The listener holds a port that FreePort found, on every address, so the panel started on
        // it can't take it. The try/finally frees the port even when an assertion fails.
        var taken = new TcpListener(IPAddress.Any, TestPanel.FreePort());
        taken.Start();
        try
        {
            int port = ((IPEndPoint)taken.LocalEndpoint).Port;
            using var p = TestPanel.Open(s => s.ApiPort = port);
            Assert.Equal($"HTTP API error – Port {port} is already in use", p.Window.ApiText.Text);
            Assert.Equal("Web API: not running", p.Window.FooterApi.Text);
        }
        finally { taken.Stop(); }
    }

    [AvaloniaFact]
    public async Task The_api_can_be_turned_off()
    {
        using var p = TestPanel.Open(s => s.ApiEnabled = false);
        Assert.Equal(("HTTP API off", "Web API: off"), (p.Window.ApiText.Text, p.Window.FooterApi.Text));
        // With the API off, nothing listens on the port, so the request itself fails rather than
        // getting an answer.
        await Assert.ThrowsAsync<HttpRequestException>(() => p.Send("/status"));
    }

    [AvaloniaFact]
    public async Task The_show_screen_and_the_remote_are_served_as_pages_that_use_the_api()
    {
        using var p = TestPanel.Open();
        // /VIEW/ checks that letter case and a trailing slash are ignored when a page is picked.
        foreach (var path in new[] { "/view", "/VIEW/", "/control" })
        {
            var r = await p.Send(path);
            Assert.Equal("text/html; charset=utf-8", r.Content.Headers.ContentType!.ToString());
            Assert.Contains("/status", await r.Content.ReadAsStringAsync());
        }
        // The show page must mention every status field it renders, and the remote must mention
        // every command it sends.
        var view = await (await p.Send("/view")).Content.ReadAsStringAsync();
        foreach (var field in new[] { "display", "colour", "progress", "show_progress", "screen_message", "digits_visible", "blackout" })
            Assert.Contains(field, view);
        var control = await (await p.Send("/control")).Content.ReadAsStringAsync();
        foreach (var command in new[] { "/toggle", "/reset", "/add", "/subtract", "/preset/", "/mode/", "/message", "/output/toggle", "/blackout/toggle", "/overlay/toggle", "/flash" })
            Assert.Contains(command, control);
    }
}
