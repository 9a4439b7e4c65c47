/*
 * Fills a settings dialog from AppSettings and TimerEngine and adds one checkbox per panel. It
 * also seeds the thresholds, port, theme, hidden tiles and update flag into its public properties,
 * so text that fails to parse on Save keeps those earlier values. Save checks that at least one
 * panel stays visible, reads every control back into the properties and closes with true. Cancel
 * closes with false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace ZalveRel;

public partial class SettingsWindow : Window
{
    private readonly System.Func<Task<string>> _checkNow;
    private readonly string _apiUrl;
    private readonly bool _apiRunning;

    public ZeroBehaviour AtZero { get; private set; }
    public System.TimeSpan AmberAt { get; private set; }
    public System.TimeSpan RedAt { get; private set; }
    public bool ShowProgress { get; private set; }
    public bool ShowMessageLine { get; private set; }
    public bool ApiEnabled { get; private set; }
    public int ApiPort { get; private set; }
    public bool LayoutLocked { get; private set; }
    public bool ResetLayoutRequested { get; private set; }
    public bool AutoCheckUpdates { get; private set; }
    public ThemeMode ChosenTheme { get; private set; }
    public List<string> HiddenTiles { get; private set; } = new();

    private readonly List<(string Id, CheckBox Box)> _panelChecks = new();

    public SettingsWindow() { InitializeComponent(); }

    public SettingsWindow(AppSettings s, TimerEngine e, string apiInfo, string version,
        System.Func<Task<string>>? checkNow, string apiUrl, bool apiRunning,
        IReadOnlyList<(string Id, string Title)> panels)
    {
        InitializeComponent();
        // Fits the window to the primary screen's working area in scaled units, minus a 40 margin.
        // For example, 1440 at scaling 1.5 gives 960 - 40 = 920. It falls back to 900 and 1 when
        // there is no primary screen.
        MaxHeight = (Screens.Primary?.WorkingArea.Height ?? 900) / (Screens.Primary?.Scaling ?? 1) - 40;
        ThemeSystemItem.Content = Platform.IsMac ? "Match macOS" : "Match Windows";
        // The combo index is the enum value cast to int, so the item order must match the order of
        // ThemeMode, and likewise ZeroBehaviour below.
        ThemeCombo.SelectedIndex = (int)s.Theme;
        ZeroCombo.SelectedIndex = (int)e.AtZero;
        AmberBox.Text = TimerEngine.FormatSpan(e.AmberAt);
        RedBox.Text = TimerEngine.FormatSpan(e.RedAt);
        ProgressCheck.IsChecked = s.ShowProgress;
        MessageLineCheck.IsChecked = s.ShowMessageLine;
        ApiCheck.IsChecked = s.ApiEnabled;
        PortBox.Text = s.ApiPort.ToString(CultureInfo.InvariantCulture);
        LockCheck.IsChecked = s.LayoutLocked;
        AutoUpdateCheck.IsChecked = s.AutoCheckUpdates;
        ApiHint.Text = apiInfo;
        AboutText.Text = $"Screen Timer {version}";

        foreach (var p in panels)
        {
            var box = new CheckBox
            {
                Content = p.Title,
                IsChecked = !s.HiddenTiles.Contains(p.Id),
                MinHeight = 36
            };
            _panelChecks.Add((p.Id, box));
            PanelChecks.Children.Add(box);
        }

        AtZero = e.AtZero;
        AmberAt = e.AmberAt;
        RedAt = e.RedAt;
        ApiPort = s.ApiPort;
        ChosenTheme = s.Theme;
        // This is a copy, so the window never holds the settings' own list.
        HiddenTiles = new List<string>(s.HiddenTiles);
        AutoCheckUpdates = s.AutoCheckUpdates;
        // A null delegate is stored as is, and CheckNow_Click returns early on null.
        _checkNow = checkNow!;
        _apiUrl = apiUrl;
        _apiRunning = apiRunning;
    }

    private async void CheckNow_Click(object? sender, RoutedEventArgs e)
    {
        if (_checkNow == null) return;
        // Disabling the button while awaiting stops repeated clicks from starting overlapping
        // checks.
        CheckNowButton.IsEnabled = false;
        UpdateResult.Text = "Checking…";
        UpdateResult.Text = await _checkNow();
        CheckNowButton.IsEnabled = true;
    }

    private async void ApiDetails_Click(object? sender, RoutedEventArgs e)
    {
        // Uses the typed port when it parses within 1–65535, otherwise the saved port.
        int port = int.TryParse((PortBox.Text ?? "").Trim(), out var p) && p >= 1 && p <= 65535 ? p : ApiPort;
        string? url = _apiUrl;
        // Rewrites the port in the URL. For example, ":8080/" becomes ":9000/" when 9000 is typed.
        if (port != ApiPort && url != null) url = url.Replace($":{ApiPort}/", $":{port}/");
        // The API is reported as running only when the shown port is the one already in use.
        var win = new ApiInfoWindow(url, port, _apiRunning && port == ApiPort);
        await win.ShowDialog(this);
    }

    private void ResetLayout_Click(object? sender, RoutedEventArgs e)
    {
        // Only sets a flag, which the caller reads after the dialog closes.
        ResetLayoutRequested = true;
        ResetLayoutButton.Content = "Layout will reset";
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(false);

    private async void Save_Click(object? sender, RoutedEventArgs e)
    {
        var hidden = new List<string>();
        foreach (var p in _panelChecks)
            if (p.Box.IsChecked != true) hidden.Add(p.Id);
        // When every panel is unchecked, the save is refused and the dialog stays open.
        if (hidden.Count == _panelChecks.Count)
        {
            await Dialogs.Info(this, "Settings", "At least one panel needs to stay visible.");
            return;
        }

        // Math.Max turns a missing selection (-1) into the first value.
        AtZero = (ZeroBehaviour)Math.Max(0, ZeroCombo.SelectedIndex);
        if (TimerEngine.TryParseDuration(AmberBox.Text, out var a)) AmberAt = a;
        if (TimerEngine.TryParseDuration(RedBox.Text, out var r)) RedAt = r;
        ShowProgress = ProgressCheck.IsChecked == true;
        ShowMessageLine = MessageLineCheck.IsChecked == true;
        ApiEnabled = ApiCheck.IsChecked == true;
        // A port out of range, such as 70000, or text that doesn't parse keeps the previous port.
        if (int.TryParse((PortBox.Text ?? "").Trim(), out var port) && port >= 1 && port <= 65535) ApiPort = port;
        LayoutLocked = LockCheck.IsChecked == true;
        AutoCheckUpdates = AutoUpdateCheck.IsChecked == true;
        ChosenTheme = (ThemeMode)Math.Max(0, ThemeCombo.SelectedIndex);
        HiddenTiles = hidden;
        Close(true);
    }
}
