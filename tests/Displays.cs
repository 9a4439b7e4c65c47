using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace ZalveRel.Tests;

/// <summary>Stand-in for the machine's monitors, which the headless platform can't change: two
/// 1920×1080 displays side by side, the second one can be unplugged and plugged back. Avalonia's
/// screen interface can't be implemented from outside, so this answers its calls by name.</summary>
public class TwoDisplays : DispatchProxy
{
    private readonly Screen _first = new(1, new PixelRect(0, 0, 1920, 1080), new PixelRect(0, 0, 1920, 1040), true);
    private readonly Screen _second = new(1, new PixelRect(1920, 0, 1920, 1080), new PixelRect(1920, 0, 1920, 1040), false);
    private bool _secondPlugged = true;
    private Action? _changed;

    /// <summary>Puts the stand-in under <paramref name="window"/> before it opens.</summary>
    public static TwoDisplays AttachTo(Window window)
    {
        var screenImpl = typeof(Screens).Assembly.GetType("Avalonia.Platform.IScreenImpl")!;
        var proxy = Create(screenImpl, typeof(TwoDisplays));
        var screens = Activator.CreateInstance(typeof(Screens), proxy);
        typeof(TopLevel).GetField("_screens", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, screens);
        return (TwoDisplays)proxy;
    }

    public void PlugSecond(bool plugged)
    {
        _secondPlugged = plugged;
        _changed?.Invoke();
    }

    private IReadOnlyList<Screen> All => _secondPlugged ? [_first, _second] : [_first];

    private Screen? At(PixelPoint p) => All.FirstOrDefault(s => s.Bounds.Contains(p));

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "get_AllScreens" => All,
        "get_ScreenCount" => All.Count,
        "get_Changed" => _changed,
        "set_Changed" => _changed = (Action?)args![0],
        "ScreenFromPoint" => At((PixelPoint)args![0]!),
        "ScreenFromRect" => At(((PixelRect)args![0]!).Center),
        // A window is on the display that holds its top-left corner.
        "ScreenFromWindow" or "ScreenFromTopLevel" =>
            At((PixelPoint)args![0]!.GetType().GetProperty("Position")!.GetValue(args[0])!),
        "RequestScreenDetails" => Task.FromResult(true),
        _ => throw new NotSupportedException(method.Name),
    };
}
