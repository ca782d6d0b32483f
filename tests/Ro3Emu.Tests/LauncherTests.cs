/*
 * Tests the launcher's release handling against a local FileServer that acts as the release host.
 * PublishReleases builds a zip package and a JSON release list, then points RO3EMU_RELEASES_URL at
 * that server. The tests then either drive a controller through Page or call GitHubReleases,
 * HeroImage and SpeedMeter directly. That environment variable is shared process state, so Dispose
 * sets it back to the offline address for the next test. Controllers post JSON messages into the
 * Page, and the tests read them back by message type.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ro3Emu.Launcher;
using Ro3Emu.Patcher;
using Ro3Emu.Setup;

namespace Ro3Emu.Tests;

/// <summary>The launcher's own update, its news and notes, and its shortcuts.</summary>
public sealed class LauncherTests : LauncherTest
{
    /// <summary>
    /// Each test gets its own server on a free loopback port; Files maps a path without its leading
    /// slash to the bytes served there.
    /// </summary>
    private readonly FileServer _github = new();
    private readonly Page _page = new();

    /// <summary>
    /// Resets the releases URL before stopping the server, so a later test starts offline again;
    /// base.Dispose then kills leftover game and server processes.
    /// </summary>
    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("RO3EMU_RELEASES_URL", "http://127.0.0.1:1/releases");
        _github.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Keeps only the most recent progress pair, so a test can check the final report a download
    /// made.
    /// </summary>
    private sealed class LastReport : IProgress<(long Done, long Total)>
    {
        public (long Done, long Total) Value { get; private set; }

        public void Report((long Done, long Total) value) => Value = value;
    }

    /// <summary>Serves the release list: a draft, then versions 1.0.5 down to 1.0.1, the newest with a Windows package.</summary>
    private byte[] PublishReleases()
    {
        using var package = new MemoryStream();
        // The inner using disposes the archive first, which writes its central directory before
        // ToArray reads the stream.
        using (var zip = new ZipArchive(package, ZipArchiveMode.Create))
        {
            // Entries sit under an RO3Emu/ folder, and the update test expects Apply to drop that
            // folder and place the files straight in the app directory.
            foreach (var (name, text) in new[] { ("RO3Emu/Ro3EmuLauncher.exe", "launcher 1.0.5"), ("RO3Emu/server/ro3emu-server.exe", "server 1.0.5") })
            {
                using var entry = new StreamWriter(zip.CreateEntry(name).Open());
                entry.Write(text);
            }
        }
        var bytes = package.ToArray();
        // Served under the asset name, so the browser_download_url built below resolves to these
        // exact bytes.
        _github.Files[GitHubReleases.WindowsAsset] = bytes;
        // The digest is the lowercase hex SHA-256 with a "sha256:" prefix; the update test relies
        // on the download checking the bytes against it.
        var asset = new { name = GitHubReleases.WindowsAsset, size = bytes.Length, digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(bytes)), browser_download_url = _github.Url + GitHubReleases.WindowsAsset };
        // A draft with the highest tag comes first; the ready test expects it to be left out of
        // the news.
        var releases = new List<object> { new { tag_name = "v9.9.9", draft = true, body = "Draft" } };
        // Range(1, 5).Reverse() yields 5, 4, 3, 2, 1, so the list runs newest first, and only
        // 1.0.5 (n == 5) carries the Windows asset.
        releases.AddRange(Enumerable.Range(1, 5).Reverse().Select(n => new
        {
            tag_name = "v1.0." + n,
            name = "RO3Emu 1.0." + n,
            published_at = "2026-11-0" + n + "T10:00:00Z",
            body = "## Changes\n\n- Fix " + n + "\n- More",
            html_url = "https://example.com/1.0." + n,
            assets = n == 5 ? new[] { asset } : [],
        }));
        _github.Files["releases"] = JsonSerializer.SerializeToUtf8Bytes(releases);
        // Points the launcher at this server; Dispose sets the variable back.
        Environment.SetEnvironmentVariable("RO3EMU_RELEASES_URL", _github.Url + "releases");
        return bytes;
    }

    [Fact]
    public async Task Ready_shows_four_releases_and_offline_the_last_list_seen()
    {
        PublishReleases();
        using (var controller = _page.Controller())
        {
            // This first start is online, reads the list and is expected to store it.
            await controller.HandleAsync("ready", Json("{}"));
        }
        // The second start has no reachable list, so its news must come from what the first start
        // stored.
        Environment.SetEnvironmentVariable("RO3EMU_RELEASES_URL", "http://127.0.0.1:1/releases");
        using (var controller = _page.Controller())
        {
            await controller.HandleAsync("ready", Json("{}"));
        }

        // Both news messages must match: four of the five published releases, newest first, with
        // the draft left out.
        foreach (var news in _page.All("news"))
        {
            var releases = news.GetProperty("releases").EnumerateArray().ToList();
            Assert.Equal(["RO3Emu 1.0.5", "RO3Emu 1.0.4", "RO3Emu 1.0.3", "RO3Emu 1.0.2"], releases.Select(r => r.GetProperty("name").GetString()));
            // The body shown is a summary: the "## Changes" heading is dropped and the first list
            // item becomes "Fix 5".
            Assert.Equal("Fix 5", releases[0].GetProperty("body").GetString());
            // The date is only the day part of published_at.
            Assert.Equal("2026-11-05", releases[0].GetProperty("date").GetString());
        }
        // Exactly one news message per ready call.
        Assert.Equal(2, _page.All("news").Count);
    }

    [Fact]
    public async Task A_new_versions_first_start_shows_its_notes_once()
    {
        // Notes are keyed to the launcher assembly's own version in three parts, so the served
        // release carries that tag.
        var current = typeof(Ro3EmuController).Assembly.GetName().Version!.ToString(3);
        // The settings record an older notes version, so the notes are due on this start.
        new UserSettings { ShortcutsAsked = true, AppNotesSeenVersion = "0.9.0" }.Save();
        _github.Files["releases"] = JsonSerializer.SerializeToUtf8Bytes(new[] { new { tag_name = "v" + current, name = "RO3Emu " + current, body = "## Changes\n\n- Faster start\n- Join by link" } });
        Environment.SetEnvironmentVariable("RO3EMU_RELEASES_URL", _github.Url + "releases");

        // Two starts: the first shows the notes and must record them as seen, so the second posts
        // none, which Assert.Single checks.
        for (var start = 0; start < 2; start++)
        {
            using var controller = InstalledController();
            await controller.HandleAsync("ready", Json("{}"));
        }

        // The points come from the body's list items, with the heading left out.
        var notes = Assert.Single(_page.All("notes"));
        Assert.Equal(current, notes.GetProperty("version").GetString());
        Assert.Equal(["Faster start", "Join by link"], notes.GetProperty("points").EnumerateArray().Select(p => p.GetString()));
    }

    /// <summary>A controller made as by an installed launcher, outside this source checkout.</summary>
    private Ro3EmuController InstalledController()
    {
        // AppContext.BaseDirectory reads this value; the current one is kept so it can be put
        // back.
        var appDir = AppContext.GetData("APP_CONTEXT_BASE_DIRECTORY");
        AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", TempDir() + "/");
        try
        {
            // The test relies on the controller reading the base directory while it is
            // constructed; finally restores the real value even if construction throws.
            return _page.Controller();
        }
        finally
        {
            AppContext.SetData("APP_CONTEXT_BASE_DIRECTORY", appDir);
        }
    }

    [Fact]
    public async Task The_hero_picture_is_the_named_file_else_the_repositorys_else_the_cached_one()
    {
        // Two short byte arrays served as picture files; the asserts expect them to be recognized
        // as PNG and JPEG respectively.
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13];
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0, 16, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0, 1];
        var exe = TempDir();
        // This launcher.json names art.png in the exe folder as the hero picture.
        File.WriteAllText(Path.Combine(exe, "launcher.json"), """{"hero": "art.png"}""");
        File.WriteAllBytes(Path.Combine(exe, "art.png"), png);
        var repository = new RepositoryClient(_github.Url);
        // Nothing is expected to answer on port 1, so loads through this client cannot fetch
        // anything.
        var offline = new RepositoryClient("http://127.0.0.1:1/");
        // Loaded from a fresh folder where no launcher.json was written, so it names no hero file.
        var plain = LauncherConfig.Load(Path.Combine(TempDir(), "launcher.json"));
        _github.Files["hero.jpg"] = jpeg;

        // The named file wins even when offline.
        var named = await HeroImage.LoadAsync(LauncherConfig.Load(Path.Combine(exe, "launcher.json")), exe, offline, CancellationToken.None);
        // With no name, the picture comes from the repository's hero.jpg and is kept for later
        // offline use.
        var fetched = await HeroImage.LoadAsync(plain, exe, repository, CancellationToken.None);
        // Offline with no name, the test expects the bytes cached by the previous load.
        var cached = await HeroImage.LoadAsync(plain, exe, offline, CancellationToken.None);
        _github.Files["hero.jpg"] = Encoding.UTF8.GetBytes("<html>not a picture</html>");
        // When the repository serves something that is not a picture, the result is null rather
        // than the cached copy.
        var broken = await HeroImage.LoadAsync(plain, exe, repository, CancellationToken.None);

        Assert.Equal("image/png", named!.ContentType);
        Assert.Equal(png, named.Bytes);
        Assert.Equal("image/jpeg", fetched!.ContentType);
        Assert.Equal(jpeg, cached!.Bytes);
        Assert.Null(broken);
    }

    [Fact]
    public async Task An_app_update_is_downloaded_checked_and_put_in_place()
    {
        var bytes = PublishReleases();
        using var http = new HttpClient();
        // The client keeps its copy of the release list in releases.json under a temp folder.
        var github = new GitHubReleases(http, Path.Combine(TempDir(), "releases.json"));
        // The highest version is 1.0.5, the only release with a Windows asset.
        var asset = (await github.LoadAsync(CancellationToken.None)).MaxBy(r => r.Version)!.Windows!;
        var app = TempDir();
        // An existing launcher file, so Apply has something to keep with an .old suffix.
        File.WriteAllText(Path.Combine(app, "Ro3EmuLauncher.exe"), "launcher 1.0.4");
        var progress = new LastReport();

        var zip = await github.DownloadAsync(asset, TempDir(), progress, CancellationToken.None);
        GitHubReleases.Apply(zip, app);

        // The last report is (total, total): the full package size as both done and expected.
        Assert.Equal((bytes.Length, bytes.Length), progress.Value);
        Assert.Equal("launcher 1.0.5", File.ReadAllText(Path.Combine(app, "Ro3EmuLauncher.exe")));
        // The replaced file is kept beside the new one with an .old suffix.
        Assert.Equal("launcher 1.0.4", File.ReadAllText(Path.Combine(app, "Ro3EmuLauncher.exe.old")));
        Assert.Equal("server 1.0.5", File.ReadAllText(Path.Combine(app, "server", "ro3emu-server.exe")));

        var downloads = TempDir();
        // The same asset with a digest of other bytes; `with` copies every other field of the
        // record.
        var forged = asset with { Sha256 = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("other"))) };
        // A digest mismatch throws InvalidDataException and leaves no package file in the download
        // folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => github.DownloadAsync(forged, downloads, progress, CancellationToken.None));
        Assert.False(File.Exists(Path.Combine(downloads, GitHubReleases.WindowsAsset)));
    }

    [Fact]
    public void Apply_puts_the_old_files_back_when_it_fails_part_way()
    {
        var app = TempDir();
        File.WriteAllText(Path.Combine(app, "a.txt"), "old a");
        File.WriteAllText(Path.Combine(app, "b"), "a file where the package has a folder");
        var zip = Path.Combine(TempDir(), "package.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // Entry order matters: a.txt is written before the failing b/c.txt.
            foreach (var name in new[] { "a.txt", "b/c.txt" })
            {
                using var entry = new StreamWriter(archive.CreateEntry(name).Open());
                entry.Write("new");
            }
        }

        // ThrowsAny accepts any IOException subtype the failed write raises.
        Assert.ThrowsAny<IOException>(() => GitHubReleases.Apply(zip, app));

        // After the failure a.txt holds its old content again, and its .old copy is gone.
        Assert.Equal("old a", File.ReadAllText(Path.Combine(app, "a.txt")));
        Assert.False(File.Exists(Path.Combine(app, "a.txt.old")));
    }

    [Fact]
    public void Notes_are_the_points_of_the_release_or_its_first_paragraphs()
    {
        // Points drops the heading, the -, * and numbered list markers, the bold, backtick and
        // link markup, and underscores inside code, as "snakecase" shows; CRLF line endings work
        // too.
        Assert.Equal(["Faster downloads", "Fixed snakecase names", "Join by link"],
            GitHubReleases.Points("## 1.0.5\r\n\r\n- Faster **downloads**\r\n* Fixed `snake_case` names\r\n2. Join by [link](https://example.com)\r\n"));
        // With no list, each paragraph becomes a point, its lines joined by a space and the #
        // title dropped.
        Assert.Equal(["One paragraph on two lines.", "Another."], GitHubReleases.Points("# Title\n\nOne paragraph\non two lines.\n\nAnother.\n"));
    }

    [Fact]
    public void The_news_summary_is_the_first_plain_paragraph()
    {
        // Skips the HTML comment and the heading, then takes the first list item's text only, with
        // the link markup removed.
        Assert.Equal("First point with link", GitHubReleases.Summary("<!-- hidden -->\n# Heading\n\n- First point with [link](https://example.com)\n- Second point\n\nMore."));
        // A line holding only an image is skipped, and underscore emphasis is removed.
        Assert.Equal("Plain text.", GitHubReleases.Summary("![art](hero.png)\n\nPlain _text_."));
        var summary = GitHubReleases.Summary(new string('x', 500));
        // A 500-character paragraph is cut to exactly 400 characters, the last three of them
        // "...".
        Assert.Equal(400, summary.Length);
        Assert.EndsWith("...", summary);
    }

    [Fact]
    public async Task The_shortcut_answer_is_saved_and_not_asked_again()
    {
        using (var controller = _page.Controller())
        {
            await controller.HandleAsync("ready", Json("{}"));
            // Both shortcuts are declined, yet the answer is saved and reported as done.
            await controller.HandleAsync("shortcuts", Json("""{"desktop": false, "startMenu": false}"""));
        }
        Assert.Equal("done", _page.Last("shortcuts").GetProperty("status").GetString());
        // Cleared so that only messages from the second start are read.
        _page.Clear();

        using (var controller = _page.Controller())
        {
            await controller.HandleAsync("ready", Json("{}"));
        }

        // A new controller reads the saved answer and posts no shortcuts message at all.
        Assert.Empty(_page.All("shortcuts"));
    }

    [Fact]
    public void SpeedMeter_waits_for_a_second_of_history_and_reads_a_stall_as_zero()
    {
        var moving = new SpeedMeter();
        var stalled = new SpeedMeter();
        // The first sample has no history, so rate and eta are both 0.
        Assert.Equal((0, 0), moving.Sample(0, 1000));
        stalled.Sample(100, 1000);
        // Sleeps past one second so both meters have enough history.
        Thread.Sleep(1100);

        // 0 to 500 in about 1.1 s gives roughly 450 per second; the range allows for timing slack.
        var (rate, eta) = moving.Sample(500, 1000);

        Assert.InRange(rate, 100, 500);
        // ETA is the remaining work over the rate, (1000 − 500) / rate, checked to 6 decimal
        // places.
        Assert.Equal(500 / rate, eta, 6);
        // The same done value a second later is no progress, read as zero rate and zero eta.
        Assert.Equal((0, 0), stalled.Sample(100, 1000));
    }
}
