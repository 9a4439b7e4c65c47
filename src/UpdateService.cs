using System.Diagnostics;
using System.Text.Json;

namespace ZalveRel;

/// <summary>An update offered by the feed.</summary>
public sealed record UpdateInfo(Version Version, string Notes, Uri Url);

/// <summary>
/// Checks the update feed, downloads an offered version and swaps it in for the running
/// executable.
/// </summary>
public static class UpdateService
{
    private const string DefaultFeedBase = "https://apps.timer-updates.example/timer/";
    private const string FeedBaseVariable = "SCREEN_TIMER_UPDATE_URL";

    private static readonly HttpClient _http = new();
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public static Version CurrentVersion { get; } = typeof(UpdateService).Assembly.GetName().Version!;

    public static async Task<UpdateInfo?> CheckAsync()
    {
        var feedUri = new Uri(FeedBase(), "latest.json");
        using var response = await _http.GetAsync(feedUri);
        response.EnsureSuccessStatusCode();
        var feed = JsonSerializer.Deserialize<Feed>(await response.Content.ReadAsStringAsync(), _json);
        if (feed?.Version is null || string.IsNullOrWhiteSpace(feed.Url)
            || !Version.TryParse(feed.Version, out var offered))
            throw new InvalidDataException("The update feed doesn't name a valid version and download address.");

        // The assembly says 2.0.5.0 but a feed says 2.0.5, and Version ranks 2.0.5 below
        // 2.0.5.0, so both are padded with zeros before comparing.
        if (Normalise(offered) <= Normalise(CurrentVersion)) return null;
        return new UpdateInfo(offered, feed.Notes ?? "", new Uri(feedUri, feed.Url));
    }

    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<double> progress)
    {
        progress.Report(0);
        using var response = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;

        // A fresh folder of its own, because the shared temp folder may hold another user's copy.
        string staged = Path.Combine(Directory.CreateTempSubdirectory("ScreenTimer-update-").FullName, ExecutableName);

        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(staged))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                done += read;
                // Without a length from the server there is nothing to divide by, so only the
                // start and the end are reported.
                if (total > 0) progress.Report(Math.Min(1, (double)done / total.Value));
            }
        }
        progress.Report(1);
        return staged;
    }

    public static void Install(string staged)
    {
        string exe = TargetExecutable();
        string old = exe + ".old";

        // A copy left from an earlier update would block the move. If it can't go, this throws
        // before anything has been touched.
        if (File.Exists(old)) File.Delete(old);

        // Renaming works even while the file runs (Windows locks writing, not renaming), which
        // frees the name for the new version.
        File.Move(exe, old);
        try
        {
            File.Copy(staged, exe);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                    | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            var start = new ProcessStartInfo(exe) { UseShellExecute = false };
            start.ArgumentList.Add("--after-update");
            Process.Start(start);
        }
        catch
        {
            // Any failure puts the old version back, so the program still starts next time.
            TryDelete(exe);
            File.Move(old, exe);
            throw;
        }
        TryDelete(staged);
    }

    public static void CleanUpOldVersion() => TryDelete(TargetExecutable() + ".old");

    private static string ExecutableName => "ScreenTimer" + (OperatingSystem.IsWindows() ? ".exe" : "");

    /// <summary>
    /// Started as "dotnet ScreenTimer.dll", the process path is the shared dotnet host, which must
    /// never be replaced; the program's own executable then sits in its base folder.
    /// </summary>
    private static string TargetExecutable()
    {
        string? path = Environment.ProcessPath;
        return path is null || Path.GetFileNameWithoutExtension(path).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(AppContext.BaseDirectory, ExecutableName)
            : path;
    }

    /// <summary>
    /// Read at each check rather than once, so the address can be changed without a restart (and
    /// by a test).
    /// </summary>
    private static Uri FeedBase()
    {
        string address = Environment.GetEnvironmentVariable(FeedBaseVariable) is { Length: > 0 } set ? set : DefaultFeedBase;
        // Without the trailing slash, "latest.json" would replace the last folder of the address
        // instead of going inside it.
        return new Uri(address.EndsWith('/') ? address : address + "/");
    }

    private static Version Normalise(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>
    /// A file that is missing or still locked is left for a later try, so failures are ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private sealed record Feed(string? Version, string? Notes, string? Url);
}
