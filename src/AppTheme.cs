using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace ZalveRel;

/// <summary>The control panel's theme: dark, light or following the system.</summary>
public static class AppTheme
{
    /// <summary>Raised by App whenever the theme actually shown changes.</summary>
    public static event Action? Changed;

    public static void RaiseChanged() => Changed?.Invoke();

    public static void Apply(ThemeMode mode)
    {
        Application.Current!.RequestedThemeVariant = mode switch
        {
            ThemeMode.Light => ThemeVariant.Light,
            ThemeMode.System => ThemeVariant.Default,
            _ => ThemeVariant.Dark,
        };
    }

    public static bool IsLight => Application.Current!.ActualThemeVariant == ThemeVariant.Light;

    /// <summary>The brush under <paramref name="key"/> for the theme shown now: from App.axaml's
    /// theme dictionaries, else its plain resources.</summary>
    public static IBrush Res(string key)
    {
        var app = Application.Current!;
        return (IBrush)app.FindResource(app.ActualThemeVariant, key)!;
    }
}
