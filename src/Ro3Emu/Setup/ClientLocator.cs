namespace Ro3Emu.Setup;

/// <summary>Finds the game client: a folder that holds ro3.exe.</summary>
public static class ClientLocator
{
    public static bool IsClient(string folder) => File.Exists(Path.Combine(folder, "ro3.exe"));

    /// <summary>The folders that hold a client, the saved one first, then the download folder.</summary>
    public static List<string> Candidates(Settings settings) =>
        new[] { settings.ClientDir, InstallFlow.SuggestedFolder() }.OfType<string>().Where(IsClient).Distinct().ToList();

    /// <summary>The release the client was installed with, from the manifest kept in its folder.</summary>
    public static string? InstalledRelease(string client) => Manifest.Read(client)?.Release;
}
