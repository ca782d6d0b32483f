using System.Text.Json;

namespace Ro3Emu.Setup;

/// <summary>The setup's saved choices: which game folder is the client.</summary>
public sealed class Settings
{
    private static string FilePath => Path.Combine(SetupHome.Root, "settings.json");

    public string? ClientDir { get; set; }

    public static Settings Load() => JsonFile.Read<Settings>(FilePath);

    public void Save() => JsonFile.Write(FilePath, this);
}

/// <summary>The launcher's answers to its own questions.</summary>
public sealed class UserSettings
{
    private static string FilePath => Path.Combine(SetupHome.Root, "user.json");

    public bool ShortcutsAsked { get; set; }

    /// <summary>The launcher version whose release notes were shown; null before the first run.</summary>
    public string? AppNotesSeenVersion { get; set; }

    public static UserSettings ForApp() => JsonFile.Read<UserSettings>(FilePath);

    public void Save() => JsonFile.Write(FilePath, this);
}

internal static class JsonFile
{
    /// <summary>The file's content, or defaults when it is missing or unreadable.</summary>
    public static T Read<T>(string path) where T : new()
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new T();
        }
    }

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(value));
    }
}
