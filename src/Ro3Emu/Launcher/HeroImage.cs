using Ro3Emu.Patcher;

namespace Ro3Emu.Launcher;

/// <summary>The hero artwork, bytes plus the content type the browser needs to render it.</summary>
public sealed record HeroImage(byte[] Bytes, string ContentType)
{
    private const int MaxBytes = 8 * 1024 * 1024;
    private const string DefaultName = "hero.jpg";

    private static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RO3Emu", "hero.cache");

    /// <summary>The local picture if the config names one that exists, else the named one or
    /// "hero.jpg" from the repository, else the last one that was fetched, else nothing.</summary>
    public static async Task<HeroImage?> LoadAsync(LauncherConfig config, string exeDirectory,
                                                   RepositoryClient repo, CancellationToken ct)
    {
        var named = string.IsNullOrWhiteSpace(config.Hero) ? null : config.Hero.Trim();

        // A name containing "://" skips the local lookup and is passed to the repository as is.
        if (named is not null && !named.Contains("://", StringComparison.Ordinal))
        {
            var local = Path.Combine(exeDirectory, named);
            // An existing local file that fails the format check gives no picture; the repository
            // is not tried.
            if (File.Exists(local)) return FromBytes(await File.ReadAllBytesAsync(local, ct));
        }

        try
        {
            var bytes = await repo.TryGetBytesAsync(named ?? DefaultName, ct);
            var image = bytes is null ? null : FromBytes(bytes);
            // A reply that is missing or fails the format check deletes the cache, so an outdated
            // picture is not shown later. Only network errors fall back to the cache.
            SaveCache(image);
            return image;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException)
        {
            // Cached bytes are checked again by FromBytes, so an oversized or altered cache file
            // gives no picture.
            return File.Exists(CachePath) ? FromBytes(await File.ReadAllBytesAsync(CachePath, ct)) : null;
        }
    }

    /// <summary>Only a real picture, only a sane size; anything else is treated as no picture.</summary>
    private static HeroImage? FromBytes(byte[] b)
    {
        // The floor of 12 keeps every index read below in range, since the WebP test reaches byte
        // 11.
        if (b.Length > MaxBytes || b.Length < 12) return null;
        if (b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return new HeroImage(b, "image/jpeg");
        if (b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G') return new HeroImage(b, "image/png");
        // Bytes 4 to 7 hold the RIFF size and are not checked.
        if (b[0] == (byte)'R' && b[1] == (byte)'I' && b[2] == (byte)'F' && b[3] == (byte)'F'
            && b[8] == (byte)'W' && b[9] == (byte)'E' && b[10] == (byte)'B' && b[11] == (byte)'P')
            return new HeroImage(b, "image/webp");
        return null;
    }

    private static void SaveCache(HeroImage? image)
    {
        try
        {
            if (image is null) { File.Delete(CachePath); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            File.WriteAllBytes(CachePath, image.Bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* a lost cache just means one more download */ }
    }
}
