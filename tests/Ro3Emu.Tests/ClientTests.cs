/*
 * Drives the client path against a local file server that RO3EMU_REPOSITORY_URL points every
 * default RepositoryClient at. Publish serves a release together with a manifest of sizes and
 * SHA-256 hashes. The tests send page commands to a controller and check the phases, states and
 * progress it posts. Installs are run directly, paused and resumed. They also cover quick and full
 * client checks, a download with a wrong checksum, the repository's address rule and rolling back
 * set-aside launcher files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Ro3Emu.Patcher;
using Ro3Emu.Setup;

namespace Ro3Emu.Tests;

/// <summary>Finding, checking, installing and picking the game client.</summary>
public sealed class ClientTests : LauncherTest
{
    private readonly FileServer _repository = new();
    private readonly Page _page = new();

    /// <summary>
    /// InstallAsync with a null repository and the controller's own downloads both use this server
    /// through the environment variable.
    /// </summary>
    public ClientTests() => Environment.SetEnvironmentVariable("RO3EMU_REPOSITORY_URL", _repository.Url);

    public override void Dispose()
    {
        _repository.Dispose();
        base.Dispose();
    }

    /// <summary>A release of ro3.exe and two data files, served with its manifest.</summary>
    private void Publish(string release = "1.0")
    {
        // The data files embed the release name, so each release differs in content.
        var files = new Dictionary<string, byte[]>
        {
            ["ro3.exe"] = File.ReadAllBytes(Path.Combine(SetupHome.AppDir, "client", "ro3.exe")),
            ["data/maps.dat"] = Encoding.UTF8.GetBytes("maps of " + release),
            ["data/items.dat"] = Encoding.UTF8.GetBytes("items of " + release),
        };
        foreach (var (name, bytes) in files)
        {
            _repository.Files[name] = bytes;
        }
        // Lower-case property names match the Web defaults Manifest.Parse reads with; hashes are
        // lower-case hex.
        _repository.Files["manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new
        {
            release,
            files = files.Select(f => new { path = f.Key, size = f.Value.Length, sha256 = Convert.ToHexStringLower(SHA256.HashData(f.Value)) }),
        });
    }

    [Fact]
    public async Task Ready_reports_the_client_state()
    {
        using (var controller = _page.Controller())
        {
            await controller.HandleAsync("ready", Json("{}"));
        }
        // With no client anywhere, the first "ready" asks about shortcuts, sends settings and
        // exactly one news message, and reports "nogame".
        Assert.Equal("ask", _page.Last("shortcuts").GetProperty("cmd").GetString());
        Assert.NotEmpty(_page.All("settings"));
        Assert.Single(_page.All("news"));
        Assert.Equal("nogame", _page.LastPhase);

        Publish();
        await InstallFlow.InstallAsync(InstallFlow.SuggestedFolder(), Options.Parse([]), null, CancellationToken.None);
        // The quick check finds the missing file, so the controller reports "gameupdate" and names
        // data/items.dat.
        File.Delete(Path.Combine(InstallFlow.SuggestedFolder(), "data", "items.dat"));
        using (var controller = _page.Controller())
        {
            await controller.HandleAsync("ready", Json("{}"));
        }
        Assert.Equal("gameupdate", _page.LastPhase);
        Assert.Contains("data/items.dat", _page.Last("state").GetProperty("message").GetString());

        var loc = Flows.LocDll!;
        // Without Ro3Emu.Loc.dll, Flows.LocDll is null; the finally puts it back for the other
        // tests.
        File.Move(loc, loc + ".moved");
        try
        {
            using var controller = _page.Controller();
            await controller.HandleAsync("ready", Json("{}"));
            Assert.Equal("error", _page.LastPhase);
            Assert.Contains("Ro3Emu.Loc.dll", _page.Last("state").GetProperty("message").GetString());
        }
        finally
        {
            File.Move(loc + ".moved", loc);
        }
    }

    [Fact]
    public async Task Primary_downloads_the_client_and_makes_it_ready()
    {
        Publish();
        using var controller = _page.Controller();
        await controller.HandleAsync("ready", Json("{}"));
        await controller.HandleAsync("primary", Json("{}"));

        Assert.Equal("ready", _page.LastPhase);
        Assert.Contains("Game 1.0.", _page.Last("state").GetProperty("message").GetString());
        Assert.Equal(InstallFlow.SuggestedFolder(), Settings.Load().ClientDir);
        Assert.Equal("maps of 1.0", File.ReadAllText(Path.Combine(InstallFlow.SuggestedFolder(), "data", "maps.dat")));
        var last = _page.All("progress").Last(p => p.GetProperty("task").GetString() == "Downloading");
        // Progress is cumulative against the sum of needed sizes, so the last report has done
        // equal to total.
        Assert.Equal(last.GetProperty("total").GetInt64(), last.GetProperty("done").GetInt64());
        Assert.Equal("bytes", last.GetProperty("unit").GetString());
    }

    [Fact]
    public async Task Pause_keeps_finished_files_and_primary_fetches_the_rest()
    {
        Publish();
        var gate = new TaskCompletionSource();
        // The server holds its answer for items.dat until the gate is set; the loop waits for that
        // request so "pause" lands mid-download.
        _repository.Held = ("data/items.dat", gate);
        using var controller = _page.Controller();
        await controller.HandleAsync("ready", Json("{}"));
        var download = controller.HandleAsync("primary", Json("{}"));
        while (!_repository.Requests.Contains("data/items.dat"))
        {
            await Task.Delay(20);
        }
        await controller.HandleAsync("pause", Json("{}"));
        await download;
        // Released only after the download task ended, so the held response is never completed.
        gate.SetResult();

        Assert.Equal("Download paused", _page.Last("state").GetProperty("title").GetString());
        Assert.True(File.Exists(Path.Combine(InstallFlow.SuggestedFolder(), "ro3.exe")));
        // items.dat is absent because downloads go to a .part file, which is moved into place only
        // after its check.
        Assert.False(File.Exists(Path.Combine(InstallFlow.SuggestedFolder(), "data", "items.dat")));

        _repository.Requests.Clear();
        await controller.HandleAsync("primary", Json("{}"));
        Assert.Equal("ready", _page.LastPhase);
        // Files already finished match by size and hash, so the resume asks only for the manifest
        // and items.dat.
        Assert.Equal(["manifest.json", "data/items.dat"], _repository.Requests.ToArray());
    }

    [Fact]
    public async Task ChangeDir_saves_a_game_folder_and_refuses_another()
    {
        var picked = TempDir();
        _page.Picked = picked;
        using (var controller = _page.Controller())
        {
            await controller.HandleAsync("changeDir", Json("{}"));
            // The empty temp folder has no ro3.exe, so it is refused and nothing is saved.
            Assert.Equal("That is not the game folder", _page.Last("state").GetProperty("title").GetString());
            Assert.Null(Settings.Load().ClientDir);

            var game = Directory.CreateDirectory(Path.Combine(picked, "ROO_PC")).FullName;
            File.Copy(Path.Combine(SetupHome.AppDir, "client", "ro3.exe"), Path.Combine(game, "ro3.exe"));
            // The same parent folder is picked again; the assertions below expect the ROO_PC
            // folder inside it to be saved.
            await controller.HandleAsync("changeDir", Json("{}"));
        }
        // A fresh controller with a cleared page shows the choice came back from Settings.
        _page.Clear();
        using (var controller = _page.Controller())
        {
            await controller.HandleAsync("ready", Json("{}"));
        }
        Assert.Equal(Path.Combine(picked, "ROO_PC"), _page.Last("settings").GetProperty("clientDir").GetString());
        Assert.Equal("ready", _page.LastPhase);
    }

    [Fact]
    public async Task CheckClient_quick_finds_missing_files_and_full_finds_wrong_sizes()
    {
        Publish();
        var client = InstallFlow.SuggestedFolder();
        await InstallFlow.InstallAsync(client, Options.Parse([]), new RepositoryClient(_repository.Url), CancellationToken.None);
        // Appending one byte keeps the file present but changes its size, so only the full check
        // fails.
        File.AppendAllText(Path.Combine(client, "data", "maps.dat"), "!");

        Flows.CheckClient(client, full: false);
        var wrongSize = Assert.Throws<SetupException>(() => Flows.CheckClient(client, full: true));
        Assert.EndsWith("\ndata/maps.dat", wrongSize.Message);

        File.Delete(Path.Combine(client, "data", "items.dat"));
        Assert.EndsWith("\ndata/items.dat", Assert.Throws<SetupException>(() => Flows.CheckClient(client, full: false)).Message);
        File.Delete(Path.Combine(client, "ro3.exe"));
        // With ro3.exe gone, it is reported before any manifest file is checked.
        Assert.EndsWith("\nro3.exe", Assert.Throws<SetupException>(() => Flows.CheckClient(client, full: false)).Message);
    }

    [Fact]
    public async Task A_download_that_fails_its_checksum_is_not_put_in_place()
    {
        Publish();
        // "items of 6.6" has the same 12 bytes' length as "items of 1.0", so the size matches and
        // only the SHA-256 differs.
        _repository.Files["data/items.dat"] = Encoding.UTF8.GetBytes("items of 6.6");
        var client = TempDir();

        var error = await Assert.ThrowsAsync<SetupException>(() => InstallFlow.InstallAsync(client, Options.Parse([]), null, CancellationToken.None));

        Assert.EndsWith("\ndata/items.dat", error.Message);
        Assert.False(File.Exists(Path.Combine(client, "data", "items.dat")));
        // The exception comes before the manifest is written, so no manifest is kept.
        Assert.False(File.Exists(Path.Combine(client, "manifest.json")));
    }

    /// <summary>
    /// localhost counts as loopback, so plain http to it is allowed; http to any other host is not.
    /// </summary>
    [Theory]
    [InlineData("https://example.com/manifest.json", true)]
    [InlineData("http://127.0.0.1:8000/manifest.json", true)]
    [InlineData("http://localhost/manifest.json", true)]
    [InlineData("http://example.com/manifest.json", false)]
    [InlineData("ftp://example.com/manifest.json", false)]
    public void Repository_trusts_https_and_local_http_only(string address, bool allowed) =>
        Assert.Equal(allowed, RepositoryClient.Allowed(new Uri(address)));

    [Fact]
    public void RollBack_puts_every_set_aside_file_back()
    {
        var app = TempDir();
        var exe = Path.Combine(app, "Ro3EmuLauncher.exe");
        Directory.CreateDirectory(Path.Combine(app, "server"));
        File.WriteAllText(exe, "new");
        File.WriteAllText(exe + ".old", "old");
        File.WriteAllText(Path.Combine(app, "server", "ro3emu-server.exe.old"), "old server");
        // added.dll has no .old counterpart, so rolling back must leave it alone.
        File.WriteAllText(Path.Combine(app, "added.dll"), "new only");

        SelfUpdate.RollBack(exe);

        Assert.Equal("old", File.ReadAllText(exe));
        Assert.Equal("old server", File.ReadAllText(Path.Combine(app, "server", "ro3emu-server.exe")));
        Assert.Empty(Directory.EnumerateFiles(app, "*.old", SearchOption.AllDirectories));
        Assert.True(File.Exists(Path.Combine(app, "added.dll")));
    }
}
