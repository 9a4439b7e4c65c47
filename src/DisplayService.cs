using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZalveRel;

public sealed class DisplayInfo
{
    public int Index;
    public bool Primary;
    public PixelRect Bounds;
    public string Name;
    /// <summary>Stable identity used to re-select this display across launches. Unlike
    /// <see cref="Name"/> it includes position, so two identical monitors at different
    /// spots remain distinguishable.</summary>
    public string Key = "";
    public double Scaling = 1;
    /// <summary>
    /// Index is one-based, taken from the left-to-right order built in GetDisplays.
    /// </summary>
    public string Label => $"Display {Index} – {Bounds.Width}×{Bounds.Height}{(Primary ? " (primary)" : "")}";
    public override string ToString() => Label;
}

/// <summary>Multi-monitor helpers: display enumeration and forcing a window onto a specific screen.</summary>
public static class DisplayService
{
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "sel_registerName")]
    static extern IntPtr sel_registerName(string name);
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    static extern void ObjC_SetULong(IntPtr obj, IntPtr sel, ulong value); // setCollectionBehavior:
    [DllImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
    static extern void ObjC_SetLong(IntPtr obj, IntPtr sel, long value);   // setLevel:
    static IntPtr Sel(string name) => sel_registerName(name);

    static readonly IntPtr HWND_TOPMOST = new(-1);
    const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010, SWP_NOOWNERZORDER = 0x0200;
    const int GWL_EXSTYLE = -20, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOOLWINDOW = 0x00000080;

    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    /// <summary>Enumerable monitors, ordered from left to right (then top to bottom).</summary>
    public static List<DisplayInfo> GetDisplays(TopLevel top)
    {
        var list = new List<DisplayInfo>();
        var all = top.Screens?.All;
        if (all == null) return list;
        int idx = 0;
        // Display numbers come from position, not the platform's screen order, so 1 is the
        // leftmost (and topmost among equal X). Numbers shift when monitors are added or moved.
        foreach (var s in all.OrderBy(s => s.Bounds.X).ThenBy(s => s.Bounds.Y))
        {
            idx++;
            var name = s.DisplayName ?? "";
            // The key joins name and top-left corner, such as "name|1920,0". Moving a monitor
            // changes its key, so Find then falls back to the name alone.
            list.Add(new DisplayInfo { Index = idx, Name = name,
                                       Key = $"{name}|{s.Bounds.X},{s.Bounds.Y}",
                                       Primary = s.IsPrimary, Bounds = s.Bounds, Scaling = s.Scaling });
        }
        return list;
    }

    /// <summary>Find a display by key, falling back to display name; preferring an exact key match
    /// keeps the selection attached to the right physical monitor when several share a model.</summary>
    public static DisplayInfo? Find(TopLevel top, string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        var all = GetDisplays(top);
        var exact = all.FirstOrDefault(d => d.Key == key);
        if (exact != null) return exact;
        // Everything before the first '|' is the name; a key without '|' is matched whole as a
        // name. If several displays share that name, the first in left-to-right order wins.
        var name = key.Split('|')[0];
        return string.IsNullOrEmpty(name) ? null : all.FirstOrDefault(d => d.Name == name);
    }

    /// <summary>Default output = first non-primary display (null if there is none).</summary>
    public static DisplayInfo? DefaultOutput(TopLevel top)
    {
        var all = GetDisplays(top);
        return all.FirstOrDefault(d => !d.Primary);
    }

    /// <summary>Which display a window currently covers (null if unknown).</summary>
    public static DisplayInfo? DisplayOf(Window w)
    {
        var scr = w.Screens.ScreenFromWindow(w);
        if (scr == null) return null;
        // Matched by bounds, since the screen object does not carry the key; two screens with
        // identical bounds resolve to the first.
        return GetDisplays(w).FirstOrDefault(d => d.Bounds == scr.Bounds);
    }

    /// <summary>Force a window to be topmost at the OS level.</summary>
    public static void KeepOnTop(Window w)
    {
        if (!OperatingSystem.IsWindows()) return;
        var h = w.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (h == IntPtr.Zero) return;
        // Zero position and size are ignored because of NOMOVE and NOSIZE; only the z-order
        // changes, and NOACTIVATE keeps focus where it was.
        SetWindowPos(h, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
    }

    // NSWindowLevel / NSWindowCollectionBehavior values
    const int NSStatusWindowLevel = 25;
    /// <summary>
    /// Bits 0, 4, 6 and 8 of the collection behaviour mask, per the names alongside.
    /// </summary>
    const ulong BehaviourOverlay = (1UL << 0) | (1UL << 4) | (1UL << 6) | (1UL << 8);  // canJoinAllSpaces | stationary | ignoresCycle | fullScreenAuxiliary
    const ulong BehaviourNormal = 0;

    /// <summary>macOS overlay behaviour for a window: overlay = always-on-top, on every Space, over
    /// full-screen apps; normal = the default level and behaviour.</summary>
    public static void MacOverlayBehaviour(Window w, bool overlay)
    {
        if (!OperatingSystem.IsMacOS()) return;
        try
        {
            var iph = w.TryGetPlatformHandle();
            // The native window pointer is read through reflection on the handle's runtime type;
            // if that property is missing, ns is null and nothing happens.
            var ns = iph?.GetType().GetProperty("NSWindow")?.GetValue(iph);
            if (ns is not IntPtr p || p == IntPtr.Zero) return;   // NSWindow pointer we drive via objc_msgSend
            ObjC_SetULong(p, Sel("setCollectionBehavior:"), overlay ? BehaviourOverlay : BehaviourNormal);
            // Level 0 is the normal window level, so turning the overlay off returns the window to
            // ordinary stacking.
            ObjC_SetLong(p, Sel("setLevel:"), overlay ? NSStatusWindowLevel : 0);
        }
        catch { }
    }

    /// <summary>Toggle WS_EX_NOACTIVATE so a window can never take keyboard focus;
    /// keyboard input keeps going to the previously active window.</summary>
    public static void SetNoActivate(Window w, bool noActivate)
    {
        if (!OperatingSystem.IsWindows()) return;
        var h = w.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
        if (h == IntPtr.Zero) return;
        int ex = GetWindowLong(h, GWL_EXSTYLE);
        // The tool-window bit also keeps the window out of the taskbar and Alt+Tab. Both bits are
        // cleared together when turning this off, so any tool-window style set elsewhere is
        // dropped.
        ex = noActivate ? ex | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW : ex & ~WS_EX_NOACTIVATE & ~WS_EX_TOOLWINDOW;
        SetWindowLong(h, GWL_EXSTYLE, ex);
    }
}
