using Ro3Emu.Launcher;

namespace Ro3Emu.Patcher;

/// <summary>The `.old` files that <see cref="GitHubReleases.Apply"/> sets aside beside the launcher.</summary>
public static class SelfUpdate
{
    /// <summary>Deletes the files an applied update set aside.</summary>
    public static void DeleteLeftovers(string exePath) => GitHubReleases.DeleteLeftovers(Path.GetDirectoryName(exePath)!);

    /// <summary>Undoes an applied update: every file that was set aside is put back.</summary>
    public static void RollBack(string exePath)
    {
        var appDir = Path.GetDirectoryName(exePath)!;
        foreach (var directory in GitHubReleases.LeftoverFolders(appDir).Where(Directory.Exists))
        {
            foreach (var old in Directory.EnumerateFiles(directory, "*.old"))
            {
                File.Move(old, old[..^".old".Length], overwrite: true);
            }
        }
    }
}
