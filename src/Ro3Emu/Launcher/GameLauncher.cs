using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Ro3Emu.Patcher;

namespace Ro3Emu.Launcher;

/// <summary>The started client, or the reason it did not start.</summary>
public sealed record GameStart(Process? Game, string? Failure)
{
    public Process? Game { get; init; } = Game;
    public string? Failure { get; init; } = Failure;
}

/// <summary>Checks GitHub for the newest build, downloads it, and puts it in place.</summary>
/// <remarks>
/// <para>
/// A download is only ever believed with its published checksum and with an allowed
/// address. The downloaded files are put in place over the install, and the files they
/// replace are set aside so that a failed update can be undone.
/// </para>
/// </remarks>
public sealed partial class GitHubReleases
{
    public const string Repository = "zalmelor/ro3emu-server";
    public const string WindowsAsset = "RO3Emu-win-x64.zip";

    public GitHubReleases(HttpClient http, string cacheFile)
    {
        _http = http;
        _cache = cacheFile;
    }

    private HttpClient _http;
    private readonly string _cache;
    /// <summary>
    /// A non-empty RO3EMU_RELEASES_URL replaces the GitHub address. An empty value counts as unset.
    /// </summary>
    private static string ReleasesUrl =>
        Environment.GetEnvironmentVariable("RO3EMU_RELEASES_URL")
            is { Length: > 0 } pinned
            ? pinned
            : $"https://api.github.com/repos/{Repository}/releases?per_page=8";

    /// <summary>
    /// The published releases, newest first -- or, when GitHub cannot be reached, the
    /// last list this launcher saw.
    /// </summary>
    public async Task<List<Release>> LoadAsync(CancellationToken ct)
    {
        try
        {
            using HttpRequestMessage request = new(
                HttpMethod.Get, ReleasesUrl);
            request.Headers.UserAgent.ParseAdd("RO3Emu-Launcher");
            request.Headers.Accept.ParseAdd("application/vnd.github+json");
            using HttpResponseMessage response = await _http.SendAsync(request, ct);
            response.EnsureSuccessStatusCode();
            string text = await response.Content.ReadAsStringAsync(ct);
            // The response is parsed before it is cached, so text that is not a valid release list
            // never replaces the last good cache.
            List<Release> releases = Parse(text);
            // A cache that cannot be written does not fail the call; the freshly loaded list is
            // still returned.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_cache)!);
                await File.WriteAllTextAsync(_cache, text, ct);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
            return releases;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
        }

        // Used only when GitHub is unreachable.
        try
        {
            // With no cache and no connection, the result is an empty list rather than an
            // exception.
            return File.Exists(_cache)
                ? Parse(await File.ReadAllTextAsync(_cache, ct))
                : [];
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            return [];
        }
    }

    internal static List<Release> Parse(string json)
    {
        using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse(json);
        List<Release> releases = [];
        foreach (System.Text.Json.JsonElement entry in document.RootElement.EnumerateArray())
        {
            // Drafts and prereleases are never offered as updates.
            if (Bool(entry, "draft") || Bool(entry, "prerelease"))
            {
                continue;
            }
            string tag = Text(entry, "tag_name");
            // A release without a tag is dropped, because its version comes from the tag.
            if (tag.Length == 0) continue;
            Asset? windows = null;
            if (entry.TryGetProperty("assets", out System.Text.Json.JsonElement assets)
                && assets.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (System.Text.Json.JsonElement asset in assets.EnumerateArray())
                {
                    if (Text(asset, "name") != WindowsAsset
                        || !asset.TryGetProperty("size", out System.Text.Json.JsonElement size)
                        || !size.TryGetInt64(out long length))
                    {
                        continue;
                    }
                    string digest = Text(asset, "digest");
                    // If the release lists the asset name more than once, the last entry with a
                    // numeric size wins.
                    windows = new(
                        Text(asset, "browser_download_url"),
                        length,
                        digest.StartsWith("sha256:", StringComparison.OrdinalIgnoreCase)
                            ? digest[7..]
                            : null);
                }
            }
            string name = Text(entry, "name");
            // A missing or unreadable date becomes default(DateTimeOffset). A time given without
            // an offset is read as UTC.
            DateTimeOffset published = DateTimeOffset.TryParse(
                Text(entry, "published_at"),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out DateTimeOffset date)
                    ? date
                    : default;
            releases.Add(new(
                tag, name.Length > 0 ? name : tag, published,
                Text(entry, "body"), Text(entry, "html_url"), windows));
        }
        return releases;
    }

    private static string Text(System.Text.Json.JsonElement element, string name) =>
        element.TryGetProperty(name, out System.Text.Json.JsonElement value)
        && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() ?? ""
            : "";

    private static bool Bool(System.Text.Json.JsonElement element, string name) =>
        element.TryGetProperty(name, out System.Text.Json.JsonElement value)
        && value.ValueKind == System.Text.Json.JsonValueKind.True;

    /// <summary>
    /// The first paragraph of the release message, made into plain text: no markdown
    /// punctuation and no link targets.
    /// </summary>
    /// <remarks>
    /// Headings and HTML comments are skipped. When a paragraph opens with a list point,
    /// only that first point is taken.
    /// </remarks>
    public static string Summary(string body)
    {
        foreach (string block in System.Text.RegularExpressions.Regex.Split(
            body.Replace("\r\n", "\n"), @"\n\s*\n"))
        {
            List<string> lines = block.Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith('#')
                            && !l.StartsWith("<!--", StringComparison.Ordinal))
                .ToList();
            if (lines.Count == 0) continue;
            // When the block opens with a list point, only that first point is kept, so the
            // summary is one item rather than the whole list.
            if (Bullet().IsMatch(lines[0])) lines = lines.Take(1).ToList(); // a list opens this block
            string summary = Plain(string.Join(' ', lines.Select(l => Bullet().Replace(l, ""))));
            if (summary.Length == 0) continue;
            // 397 characters plus "..." keeps the summary at no more than 400. Trimming can
            // shorten it further.
            return summary.Length <= 400 ? summary : summary[..397].TrimEnd() + "...";
        }
        return "";
    }

    /// <summary>
    /// The build's own list of changes: one point per line of the message that reads as
    /// one, with markdown made plain -- and, for a message that has no list, its first
    /// paragraphs.
    /// </summary>
    public static List<string> Points(string body)
    {
        List<string> lines = [.. body.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim())
            .Where(l => Bullet().IsMatch(l))
            .Select(l => Plain(Bullet().Replace(l, "")))
            .Where(l => l.Length > 0)];
        if (lines.Count > 0)
        {
            // At most 12 points are shown.
            return lines.Take(12).ToList();
        }
        List<string> paragraphs = [.. System.Text.RegularExpressions.Regex.Split(
                body.Replace("\r\n", "\n"), @"\n\s*\n")
            .Where(b => !b.TrimStart().StartsWith('#'))
            .Select(b => Plain(string.Join(' ', b.Split('\n').Select(l => l.Trim()))))
            .Where(b => b.Length > 0)];
        // Without any list points, at most 6 paragraphs are used. Headings are left out.
        return [.. paragraphs.Take(6)];
    }

    private static string Plain(string text)
    {
        // Images are removed before links are handled. Otherwise the link pattern would match the
        // bracket part of an image and leave a stray "!alt".
        text = System.Text.RegularExpressions.Regex.Replace(text, @"!\[[^\]]*\]\([^)]*\)", "");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\[([^\]]*)\]\([^)]*\)", "$1");
        // Every *, _ and ` is removed, including those inside words, so "snake_case" becomes
        // "snakecase".
        text = System.Text.RegularExpressions.Regex.Replace(text, @"[*_`]+", "");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"^#+\s*", "");
        return System.Text.RegularExpressions.Regex.Replace(text, @"\s+", " ").Trim();
    }

    /// <summary>
    /// This matches "- ", "* ", "+ ", "1. " and "1) " at the start of a trimmed line.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^([-*+]|\d+[.)])\s+")]
    private static partial System.Text.RegularExpressions.Regex Bullet();

    public sealed record Release(
        string Tag, string Name, DateTimeOffset Published, string Body, string Url, Asset? Windows)
    {
        /// <summary>`"v1.0.18"` -> `1.0.18`; `null` when the tag is not a version at all.</summary>
        public Version? Version =>
            System.Version.TryParse(Tag.TrimStart('v', 'V'), out Version? parsed) ? parsed : null;
    }

    public sealed record Asset(string Url, long Size, string? Sha256);

    /// <summary>Downloads the build's Windows package and returns where it landed.</summary>
    /// <remarks>
    /// The bytes are checked against the release's published size and SHA-256, and the
    /// address is checked against what the repository client allows.
    /// </remarks>
    public async Task<string> DownloadAsync(
        Asset asset, string downloadDir, IProgress<(long Done, long Total)> progress, CancellationToken ct)
    {
        string? expected = asset.Sha256;
        // A SHA-256 digest is 32 bytes, written as 64 hex characters. Anything else, including a
        // missing digest, stops the download before any request is made.
        if (expected is null or not { Length: 64 })
        {
            throw new InvalidDataException("The release lists no SHA-256 checksum for its download, so it cannot be checked.");
        }
        if (!Uri.TryCreate(asset.Url, UriKind.Absolute, out Uri? uri)
            || !RepositoryClient.Allowed(uri))
        {
            throw new InvalidDataException("The release's download address does not use https.");
        }
        Directory.CreateDirectory(downloadDir);
        string path = Path.Combine(downloadDir, WindowsAsset);
        string partial = path + ".part";
        using (HttpRequestMessage request = new(HttpMethod.Get, asset.Url))
        {
            request.Headers.UserAgent.ParseAdd("RO3Emu-Launcher");
            using HttpResponseMessage response = await _http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using Stream source = await response.Content.ReadAsStreamAsync(ct);
            await using FileStream target = File.Create(partial);
            byte[] buffer = new byte[64 * 1024];
            long done = 0;
            for (int read; (read = await source.ReadAsync(buffer, ct)) > 0;)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                progress.Report((done, asset.Size));
            }
        }
        // This runs after the request block has closed the file stream, so the length read here
        // includes every written byte.
        if (new FileInfo(partial).Length != asset.Size)
        {
            throw new InvalidDataException($"The download has {new FileInfo(partial).Length} bytes, the release lists {asset.Size}.");
        }
        await using (FileStream download = File.OpenRead(partial))
        {
            if (!string.Equals(Convert.ToHexStringLower(
                    await System.Security.Cryptography.SHA256.HashDataAsync(download, ct)),
                expected, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The download does not match the release's checksum.");
            }
        }
        // The package only takes its final name after the size and checksum checks pass, so `path`
        // never holds bytes that failed them; a failed check leaves only the `.part` file.
        File.Move(partial, path, overwrite: true);
        return path;
    }

    /// <summary>
    /// Puts a downloaded release in place: every file of the package is moved over the
    /// install, and each file it replaces is first set aside as `.old`.
    /// </summary>
    public static void Apply(string zipPath, string appDir)
    {
        string extracted = Path.Combine(appDir, ".update");
        if (Directory.Exists(extracted))
        {
            // ExtractToDirectory throws when a file it would write already exists, so a folder
            // left by an earlier run is deleted first.
            Directory.Delete(extracted, recursive: true);
        }
        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extracted);
        // The package may wrap its files in a top-level RO3Emu folder; when it does, that folder
        // is treated as the install root.
        string packageRoot = Directory.Exists(Path.Combine(extracted, "RO3Emu"))
            ? Path.Combine(extracted, "RO3Emu")
            : extracted;
        // A failure part-way restores the files set aside so far.
        List<(string Dest, string Old)> done = [];
        string appRoot = Path.GetFullPath(appDir);
        try
        {
            foreach (string file in Directory.EnumerateFiles(packageRoot, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(packageRoot, file);
                string dest = Path.GetFullPath(Path.Combine(appDir, relative));
                // The separator is appended so that a sibling folder whose name starts with the
                // install's name does not pass the prefix test. Entries that resolve outside the
                // install, for example through "..", are skipped rather than failing the update.
                if (!dest.StartsWith(appRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // never outside the install
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                string old = dest + ".old";
                if (File.Exists(dest))
                {
                    // File.Move without overwrite throws when the target exists, so a `.old` left
                    // by an earlier run is removed first.
                    if (File.Exists(old))
                    {
                        File.Delete(old);
                    }
                    File.Move(dest, old);
                    // The pair is recorded only after the move succeeds, so the rollback touches
                    // only files that were actually set aside. A file that is new to the install
                    // is not recorded and stays in place after a rollback.
                    done.Add((dest, old));
                }
                File.Move(file, dest);
            }
        }
        catch
        {
            // A half-applied swap is worse than none: put the old back.
            foreach ((string dest, string old) in done)
            {
                // Each restore is tried on its own, so one locked file does not stop the rest from
                // being put back. The original exception is then rethrown.
                try
                {
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(old, dest);
                }
                catch (Exception restore) when (restore is IOException or UnauthorizedAccessException)
                {
                }
            }
            throw;
        }
        finally
        {
            // The extraction folder is removed whether or not the update succeeded. A failure to
            // remove it is ignored, and the check at the top of Apply clears it on the next run.
            try { Directory.Delete(extracted, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>The folders whose `.old` files are cleared or put back: the install, server/ and client/.</summary>
    internal static string[] LeftoverFolders(string appDir) => [appDir, Path.Combine(appDir, "server"), Path.Combine(appDir, "client")];

    /// <summary>Deletes what <see cref="Apply"/> set aside on an earlier run. One run
    /// later: the files are no longer in use by then.</summary>
    public static void DeleteLeftovers(string appDir)
    {
        // Only these three folders are searched, and not recursively, so `.old` files deeper in
        // the tree are left in place.
        foreach (string directory in LeftoverFolders(appDir))
        {
            if (!Directory.Exists(directory))
            {
                continue;
            }
            foreach (string file in Directory.EnumerateFiles(directory, "*.old"))
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
