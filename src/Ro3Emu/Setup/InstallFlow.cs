using System.Security.Cryptography;
using System.Text.Json;
using Ro3Emu.Patcher;

namespace Ro3Emu.Setup;

/// <summary>One file of a release: its path in the client folder, its size and SHA-256.</summary>
internal sealed record ManifestFile(string Path, long Size, string Sha256);

/// <summary>The repository's manifest.json: the release and its files. A copy is kept in the client folder.</summary>
internal sealed record Manifest(string? Release, List<ManifestFile> Files)
{
    public const string FileName = "manifest.json";

    public static Manifest Parse(byte[] json) =>
        JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new JsonException("The manifest is empty.");

    /// <summary>The manifest kept in a client folder, or null when it has none.</summary>
    public static Manifest? Read(string folder) =>
        System.IO.Path.Combine(folder, FileName) is var path && File.Exists(path) ? Parse(File.ReadAllBytes(path)) : null;
}

/// <summary>Installs or repairs the game client from the update repository.</summary>
public static class InstallFlow
{
    /// <summary>Where a new download goes.</summary>
    public static string SuggestedFolder() => Path.Combine(SetupHome.Root, "Ragnarok3");

    /// <summary>
    /// Downloads every file of the repository's release that is missing or different in
    /// <paramref name="folder"/>. Each file is checked by size and SHA-256 before it is put in
    /// place, so a cancelled install keeps the files it finished. The manifest is kept last.
    /// </summary>
    public static async Task InstallAsync(string folder, Options options, RepositoryClient? repository, CancellationToken ct)
    {
        repository ??= new RepositoryClient();
        Ui.Sink?.Message(UiKind.Heading, "Checking the game files");
        var json = await repository.TryGetBytesAsync(Manifest.FileName, ct)
            ?? throw new SetupException("The update repository has no " + Manifest.FileName + ".", "Try again later.");
        var needed = new List<ManifestFile>();
        foreach (var file in Manifest.Parse(json).Files)
        {
            if (!await MatchesAsync(Path.Combine(folder, file.Path), file, ct))
            {
                needed.Add(file);
            }
        }
        Ui.Sink?.Message(UiKind.Heading, "Downloading the game");
        long done = 0, total = needed.Sum(f => f.Size);
        foreach (var file in needed)
        {
            var target = Path.Combine(folder, file.Path);
            var partial = target + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await repository.DownloadAsync(file.Path, partial, read => Ui.Sink?.Progress("Downloading", done += read, total), ct);
            if (!await MatchesAsync(partial, file, ct))
            {
                File.Delete(partial);
                throw new SetupException("A downloaded file does not match the update repository's checksum:\n" + file.Path, "It was not put in place. Try again later.");
            }
            File.Move(partial, target, overwrite: true);
        }
        await File.WriteAllBytesAsync(Path.Combine(folder, Manifest.FileName), json, ct);
    }

    private static async Task<bool> MatchesAsync(string path, ManifestFile file, CancellationToken ct)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
        {
            return false;
        }
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
