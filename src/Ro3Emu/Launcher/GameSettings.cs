/*
 * Keeps the game's display and audio settings in the current user's registry key, under hashed
 * value names built by ValueName. Load starts from the defaults and replaces only the values that
 * are present and of the expected type, so a missing key yields the defaults. Save runs Validate
 * first and throws ArgumentException on the first problem before writing anything. Volumes are
 * eight-byte doubles stored under the REG_DWORD type, so they go through the native registry calls
 * instead of RegistryKey.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Ro3Emu.Launcher;

/// <summary>
/// R3's game-settings model: the values ro3.exe reads from HKCU\Software\gravity\ro3,
/// i.e. fullscreen/resolution and the RPTC_Volume_* set.
/// </summary>
public sealed class GameSettings
{
    public const string RegistryPath = "Software\\gravity\\ro3";
    public const int MinWidth = 480;
    public const int MaxWidth = 3840;
    public const int MinHeight = 360;
    public const int MaxHeight = 2160;

    public static readonly string[] Channels = { "Master", "BGM", "SFX", "VO" };

    // gravity's value names carry a 32-bit djb2-style (xor variant) hash of the UTF-8 key text,
    // appended after "_h".
    public static string ValueName(string key)
    {
        // Multiplication wraps modulo 2^32; for "A" (byte 65): 5381×33 = 177573, xor 65 = 177636,
        // giving "A_h177636".
        var hash = 5381u;
        foreach (var b in Encoding.UTF8.GetBytes(key)) hash = (hash * 33u) ^ b;
        return key + "_h" + hash;
    }

    public bool Fullscreen { get; set; } = true;
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public Dictionary<string, int> Volume { get; set; } = Channels.ToDictionary(c => c, _ => 70);
    public Dictionary<string, bool> Mute { get; set; } = Channels.ToDictionary(c => c, _ => false);

    public static GameSettings Load()
    {
        var settings = new GameSettings();
        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
        if (key is null) return settings;

        settings.Fullscreen = (ReadInt(key, "IsFullScreen") ?? 1) == 1; // absent means fullscreen on
        var x = ReadInt(key, "ResolutionX");
        var y = ReadInt(key, "ResolutionY");
        // Both values must be present, with a width of at least MinWidth and a positive height;
        // upper bounds are not checked here, so a stored 5000 wide loads but Save in windowed mode
        // then rejects it.
        if (x is { } w && y is { } h && w >= MinWidth && h > 0)
        {
            settings.Width = w;
            settings.Height = h;
        }
        foreach (var channel in Channels)
        {
            // Clamped before rounding, so 150 becomes 100; Math.Round rounds halves to even, so
            // 72.5 becomes 72 and 73.5 becomes 74.
            if (ReadDouble(key, "RPTC_Volume_" + channel) is { } volume)
                settings.Volume[channel] = (int)Math.Round(Math.Clamp(volume, 0, 100));
            // Only a stored 1 counts as muted; any other integer unmutes.
            if (ReadInt(key, "RPTC_Volume_" + channel + "_Mute") is { } mute)
                settings.Mute[channel] = mute == 1;
        }
        return settings;
    }

    public string? Validate()
    {
        // Size limits apply only in windowed mode, since Save writes no resolution when
        // fullscreen.
        if (!Fullscreen && (Width is < MinWidth or > MaxWidth || Height is < MinHeight or > MaxHeight))
            return $"Window size must be between {MinWidth}×{MinHeight} and {MaxWidth}×{MaxHeight}.";
        foreach (var channel in Channels)
        {
            // The dictionaries have public setters and can be replaced, so missing channels are
            // caught here rather than as a KeyNotFoundException in Save.
            if (!Volume.TryGetValue(channel, out var v) || v is < 0 or > 100) return "Volume must be between 0 and 100.";
            if (!Mute.ContainsKey(channel)) return "Missing mute setting.";
        }
        return null;
    }

    public void Save()
    {
        var error = Validate();
        if (error is not null) throw new ArgumentException(error);
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true);
        WriteInt(key, "IsFullScreen", Fullscreen ? 1 : 0);
        // In fullscreen mode the stored resolution values are left as they were.
        if (!Fullscreen)
        {
            WriteInt(key, "ResolutionX", Width);
            WriteInt(key, "ResolutionY", Height);
            WriteInt(key, "ResolutionRatioX", Width);
            WriteInt(key, "ResolutionRatioY", Height);
        }
        foreach (var channel in Channels)
        {
            WriteDouble(key, "RPTC_Volume_" + channel, Volume[channel]);
            WriteInt(key, "RPTC_Volume_" + channel + "_Mute", Mute[channel] ? 1 : 0);
        }
    }

    /// <summary>
    /// Each bound is raised to at least 1280×720, so 1280×720 is kept on any screen; a 1366×768
    /// screen yields 1280×720 and 1366×768.
    /// </summary>
    public static List<int[]> SuggestedSizes(int screenWidth, int screenHeight) => new int[][]
    {
        new[] { 1280, 720 }, new[] { 1366, 768 }, new[] { 1440, 900 }, new[] { 1600, 900 }, new[] { 1680, 1050 },
        new[] { 1920, 1080 }, new[] { 1920, 1200 }, new[] { 2560, 1440 }, new[] { MaxWidth, MaxHeight },
    }.Where(s => s[0] <= Math.Max(screenWidth, 1280) && s[1] <= Math.Max(screenHeight, 720)).ToList();

    /// <summary>
    /// A value of any type other than a 32-bit integer reads as null.
    /// </summary>
    private static int? ReadInt(RegistryKey key, string name) =>
        key.GetValue(ValueName(name)) is int v ? v : null;

    /// <summary>
    /// RegistryKey.SetValue writes a DWord as four bytes, so eight bytes under the REG_DWORD type
    /// need the native call.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode)]
    private static extern int RegSetValueEx(SafeRegistryHandle hKey, string lpValueName, int reserved, int dwType, byte[] lpData, int cbData);

    private const int RegDword = 4;

    // Volumes are stored as REG_DWORD values holding the 8 raw bytes of a double.
    [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueEx(SafeRegistryHandle hKey, string lpValueName, nint reserved, out int type, byte[] data, ref int size);

    /// <summary>
    /// Null when the query fails, including stored data longer than eight bytes, or when fewer
    /// bytes come back, such as an ordinary four-byte DWORD; the value type is not checked.
    /// </summary>
    private static double? ReadDouble(RegistryKey key, string name)
    {
        var buffer = new byte[8];
        var size = 8;
        if (RegQueryValueEx(key.Handle, ValueName(name), 0, out _, buffer, ref size) != 0 || size != 8) return null;
        return BitConverter.ToDouble(buffer);
    }

    private static void WriteInt(RegistryKey key, string name, int value) =>
        key.SetValue(ValueName(name), value, RegistryValueKind.DWord);

    private static void WriteDouble(RegistryKey key, string name, double value)
    {
        var data = BitConverter.GetBytes(value);
        var status = RegSetValueEx(key.Handle, ValueName(name), 0, RegDword, data, data.Length);
        // Values written earlier in Save stay written when this throws.
        if (status != 0) throw new System.ComponentModel.Win32Exception(status);
    }
}
