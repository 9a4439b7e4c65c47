/*
 * Holds the user's preferences, tile layout, output options and window geometry as one
 * JSON-serialized object, with Load and Save doing all of its file access. Load copies
 * settings.json from OldFilePath into Folder when only that copy exists, deserializes it, then
 * repairs PresetSeconds, HiddenTiles and ApiPort before returning it. A missing file, a JSON null
 * or any exception yields a fresh default instance instead. Save writes through a temporary file
 * that it moves over settings.json, and both methods share Opts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalveRel;

public sealed class AppSettings
{
    /// <summary>
    /// AllowNamedFloatingPointLiterals lets NaN be written and read as the string "NaN"; without
    /// it, serialization throws on the NaN defaults below and Save's catch drops the whole write.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };     // unset geometry is stored as NaN

    /// <summary>
    /// Nine presets; Load pads or trims any saved array to this length.
    /// </summary>
    public int[] PresetSeconds { get; set; } = { 60, 120, 300, 600, 900, 1200, 1800, 2700, 3600 };
    public List<string> HiddenTiles { get; set; } = new(); // tile keys (used by both layouts)
    public List<List<string>>? Layout { get; set; }        // tile keys, row-major. null = built-in default
    public int DurationSeconds { get; set; } = 600;
    public string CountToTime { get; set; } = "19:00:00";
    public int AmberSeconds { get; set; } = 120;
    public int RedSeconds { get; set; } = 30;
    public bool LayoutLocked { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ZeroBehaviour AtZero { get; set; } = ZeroBehaviour.Overtime;
    public bool ShowProgress { get; set; } = true;
    public bool ShowMessageLine { get; set; } = true;
    public string MessageText { get; set; } = "";
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ThemeMode Theme { get; set; } = ThemeMode.Dark;

    // output screen + integration
    public string? OutputDevice { get; set; }
    public bool OutputOn { get; set; }
    public bool ApiEnabled { get; set; } = true;
    public bool AutoCheckUpdates { get; set; } = true;
    public int ApiPort { get; set; } = 8090;

    // window geometry
    public double WinLeft { get; set; } = double.NaN;
    public double WinTop { get; set; } = double.NaN;
    public double WinWidth { get; set; } = 1280;
    public double WinHeight { get; set; } = 860;
    public bool WinMaximised { get; set; }
    public double OutLeft { get; set; } = double.NaN;
    public double OutTop { get; set; } = double.NaN;
    public double OutWidth { get; set; } = double.NaN;
    public double OutHeight { get; set; } = double.NaN;
    // pop-out overlay
    public bool OverlayOn { get; set; }
    public double OverlayLeft { get; set; } = double.NaN;
    public double OverlayTop { get; set; } = double.NaN;
    public double OverlayWidth { get; set; } = double.NaN;
    public double OverlayHeight { get; set; } = double.NaN;

    public static string Folder => Platform.SettingsFolder;

    // one-time migration from the old application-data location
    private static string OldFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SOLDAZA Media", "Countdown Timer", "settings.json");

    public static string FilePath => Path.Combine(Folder, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (!File.Exists(FilePath) && File.Exists(OldFilePath))   // migrate old settings once
            { Directory.CreateDirectory(Folder); File.Copy(OldFilePath, FilePath); }
            if (File.Exists(FilePath))
            {
                // Properties absent from the file keep their initializer values, but an explicit
                // null in the JSON overrides them, which is why the checks below exist.
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Opts);
                if (s != null)
                {
                    var d = new AppSettings().PresetSeconds;
                    // Example: a saved [30, 90] has length 2, so both values are copied into a
                    // clone of the defaults, giving [30, 90, 300, 600, ..., 3600]; a saved array
                    // of eleven keeps only its first nine.
                    if (s.PresetSeconds == null) s.PresetSeconds = d;
                    else if (s.PresetSeconds.Length != d.Length) { var a = (int[])d.Clone(); Array.Copy(s.PresetSeconds, a, Math.Min(s.PresetSeconds.Length, a.Length)); s.PresetSeconds = a; }
                    s.HiddenTiles ??= new List<string>();
                    // Ports outside 1 to 65535, such as 0 or 70000, fall back to 8090.
                    if (s.ApiPort < 1 || s.ApiPort > 65535) s.ApiPort = 8090;
                    return s;
                }
            }
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";                 // write-then-move: never leave a half-written file
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Opts));
            // overwrite: true is needed once settings.json exists, since otherwise the move throws
            // and the catch discards the save.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }
}
