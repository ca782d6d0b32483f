/*
 * Lists running processes named ro3 with their id and executable path, counts those that belong to
 * one install directory, and reserves a numbered profile folder for that install. Snapshot feeds
 * Count. Reserve keeps a profile claimed by holding an exclusive lock file open, and the returned
 * InstanceProfile releases it on Dispose.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ro3Emu.Launcher;

public sealed record GameInstance(int Id, string? Executable);

public static class GameInstances
{
    public static IReadOnlyList<GameInstance> Snapshot()
    {
        var result = new List<GameInstance>();
        foreach (var process in Process.GetProcessesByName("ro3"))
        {
            // Each Process object is disposed after its fields are read, so no handle outlives the
            // loop.
            using (process)
            {
                try
                {
                    if (!process.HasExited)
                        result.Add(new GameInstance(process.Id, process.MainModule?.FileName));
                }
                catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
                {
                    // InvalidOperationException means the process is already gone, so it is
                    // dropped. A Win32Exception leaves it listed with a null path.
                    if (exception is Win32Exception)
                        result.Add(new GameInstance(process.Id, null));
                }
            }
        }
        return result;
    }

    /// <summary>Conta apenas o executável do cliente atualizado. Um processo cujo caminho não pôde ser
    /// aberto é contado porque pode ser de um cliente antigo e terminá-lo causaria perda de dados.</summary>
    public static int Count(string directory, IReadOnlyList<GameInstance>? snapshot = null)
    {
        var exe = Path.GetFullPath(Path.Combine(directory, "ro3.exe"));
        // Passing a snapshot lets a caller count against one enumeration. Null paths always count.
        return (snapshot ?? Snapshot()).Count(p => p.Executable is null || string.Equals(p.Executable, exe, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Reserva exclusivamente um perfil do cliente atualizado para o grupo selecionado.</summary>
    public static InstanceProfile Reserve(string directory, string? profilesRoot = null)
    {
        // Trailing separators are trimmed and the path is upper-cased before hashing, so
        // "C:\Game\" and "c:\game" share a key: the first 16 hex digits of the SHA-256.
        var key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(directory).TrimEnd('\\', '/').ToUpperInvariant())))[..16];
        var root = Path.Combine(profilesRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "selvivio", "Instances"), key);
        // Slots are tried in order, and the lowest free one wins.
        for (var i = 1; i <= 100; i++)
        {
            var dir = Path.Combine(root, i.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(dir);
            // With FileShare.None, a lock another holder has open fails with IOException, so the
            // loop moves on to the next slot.
            try { return new InstanceProfile(dir, new FileStream(Path.Combine(dir, "in-use.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
            catch (IOException) { }
        }
        throw new IOException("Não foi possível reservar um perfil livre para outro cliente.");
    }
}

/// <summary>
/// The profile stays reserved only while the lease stream is open.
/// </summary>
public sealed class InstanceProfile(string directory, FileStream lease) : IDisposable
{
    public string Directory { get; } = directory;
    public void Dispose() => lease.Dispose();
}
