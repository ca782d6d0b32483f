using System.Text.Json;

namespace Ro3Emu.Launcher;

/// <summary>The launcher's own settings, launcher.json beside the exe.</summary>
public sealed class LauncherConfig
{
    /// <summary>The hero picture: a file beside the exe, a name in the repository, or a whole address.</summary>
    public string? Hero { get; set; }

    /// <summary>The config at <paramref name="path"/> ("" for launcher.json beside the exe); defaults when there is none.</summary>
    public static LauncherConfig Load(string path)
    {
        var file = path.Length > 0 ? path : Path.Combine(AppContext.BaseDirectory, "launcher.json");
        return File.Exists(file)
            ? JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new LauncherConfig()
            : new LauncherConfig();
    }
}
