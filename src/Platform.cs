using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZalveRel;

/// <summary>What differs between the operating systems the panel runs on.</summary>
public static class Platform
{
    public static bool IsMac => OperatingSystem.IsMacOS();

    /// <summary>The modifier named in hints: Cmd on macOS, Ctrl elsewhere.</summary>
    public static string ModKeyName => IsMac ? "Cmd" : "Ctrl";

    /// <summary>The per-user folder of settings.json. On Linux this is under the user's config
    /// folder (XDG_CONFIG_HOME, else ~/.config).</summary>
    public static string SettingsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "Screen Timer");

    /// <summary>This machine's address as other devices on the network reach it, or null when it
    /// has none.</summary>
    public static string? LocalIPv4() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a))
        ?.ToString();
}
