namespace Ro3Emu.Setup;

/// <summary>Where the launcher keeps its files.</summary>
public static class SetupHome
{
    /// <summary>The launcher's own data: settings, logs, downloads and the server's data.</summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RO3Emu");

    /// <summary>The launcher's folder, which holds client/ and server/.</summary>
    public static string AppDir => AppContext.BaseDirectory;

    /// <summary>The server's data folder.</summary>
    public static string DataDir => Path.Combine(Root, "data");

    public static string DownloadDir => Path.Combine(Root, "downloads");

    /// <summary>The source checkout the launcher runs from, or null for an installed launcher.</summary>
    public static string? RepositoryRoot()
    {
        for (var dir = new DirectoryInfo(AppDir); dir is not null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "src", "Ro3Emu", "Ro3Emu.Launcher.csproj")))
            {
                return dir.FullName;
            }
        }
        return null;
    }
}
