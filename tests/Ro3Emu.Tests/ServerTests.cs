/*
 * Tests play, host and join against real server processes, using the game client copied from the
 * app folder. The tests drive a controller through Page messages and read the server's
 * /ro3emu/status endpoint over HTTP. Startable toggles the client's execute bit, so a first launch
 * fails while the server stays up. That lets a test check whether a later Play or Host restarts
 * the server or reuses it. The static Flows and PanelLink helpers are also tested directly, on
 * addresses and on a listener that never answers.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Ro3Emu.Setup;

namespace Ro3Emu.Tests;

/// <summary>Play, host and join: the local server, the game client and the web panel.</summary>
public sealed class ServerTests : LauncherTest
{
    /// <summary>
    /// One shared client with a 5 s timeout, so a hung server fails a request sooner than the
    /// default 100 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly Page _page = new();

    /// <summary>The running server's address on this PC, from the panel the page was last shown.</summary>
    private string LocalServer() => "http://127.0.0.1:" + new Uri(_page.Last("settings").GetProperty("panel").GetProperty("url").GetString()!).Port;

    private static async Task<int> PlayersAsync(string server, int expected)
    {
        // Polls every 100 ms until the count equals expected or 10 s pass, then returns the last
        // count read, so the caller's assert shows the real number on a timeout.
        for (var waited = Stopwatch.StartNew(); ; await Task.Delay(100))
        {
            var status = Json(await Http.GetStringAsync(server + "/ro3emu/status"));
            if (status.GetProperty("players").GetInt32() == expected || waited.Elapsed > TimeSpan.FromSeconds(10))
            {
                return status.GetProperty("players").GetInt32();
            }
        }
    }

    /// <summary>The client's ro3.exe can be started, or not, so that a first launch fails.</summary>
    private static void Startable(string client, bool startable) => File.SetUnixFileMode(Path.Combine(client, "ro3.exe"),
        UnixFileMode.UserRead | UnixFileMode.UserWrite | (startable ? UnixFileMode.UserExecute : 0));

    /// <summary>
    /// A server message counts as a restart when it has a busy property at all, whatever that
    /// property's value.
    /// </summary>
    private static bool Restarted(Page page) => page.All("server").Any(s => s.TryGetProperty("busy", out _));

    [Fact]
    public async Task Play_starts_the_server_and_the_game_and_Play_again_reuses_the_server()
    {
        var client = SavedClient();
        // The first Play must fail at the game launch, after the server has started.
        Startable(client, false);
        using var controller = _page.Controller();
        await controller.HandleAsync("ready", Json("{}"));
        await controller.HandleAsync("primary", Json("{}"));
        Assert.Equal("error", _page.LastPhase);
        // The failed launch still started the server, and the test keeps its address below.
        Assert.True(Restarted(_page));
        var server = LocalServer();

        Startable(client, true);
        _page.Clear();
        // The test expects a primary after an error to bring the page back to ready, and the next
        // one to launch.
        await controller.HandleAsync("primary", Json("{}"));
        Assert.Equal("ready", _page.LastPhase);
        await controller.HandleAsync("primary", Json("{}"));

        // The last two state phases must be launching, then running.
        Assert.Equal(["launching", "running"], _page.All("state").Select(s => s.GetProperty("phase").GetString()).TakeLast(2));
        Assert.True(_page.GameRunning);
        // Messages were cleared after the first Play, so no busy server message and the same port
        // mean the server was reused.
        Assert.False(Restarted(_page));
        Assert.Equal(server, LocalServer());
        // The running game client counts as one player.
        Assert.Equal(1, await PlayersAsync(server, 1));
    }

    [Fact]
    public async Task The_status_loop_reports_players_and_forgets_a_server_that_exited()
    {
        SavedClient();
        using var controller = _page.Controller();
        await controller.HandleAsync("ready", Json("{}"));
        await controller.HandleAsync("primary", Json("{}"));
        Assert.Equal(1, await PlayersAsync(LocalServer(), 1));
        // The status loop must already have posted a running server with one player.
        _page.WaitFor("server", s => s.GetProperty("running").GetBoolean() && s.GetProperty("players").GetInt32() == 1);

        _page.Clear();
        // The server is killed from outside, not through the controller.
        Kill("ro3emu-server.exe");

        // The loop must notice the exit by itself and post the stopped message within WaitFor's 10
        // s.
        _page.WaitFor("server", s => s.GetProperty("message").GetString() == "Your server is stopped");
        await controller.HandleAsync("ready", Json("{}"));
        // A new ready reports the server as not running, so the controller dropped it.
        Assert.False(_page.Last("settings").GetProperty("serverRunning").GetBoolean());
    }

    [Fact]
    public async Task StopServer_stops_the_server()
    {
        SavedClient();
        using var controller = _page.Controller();
        await controller.HandleAsync("ready", Json("{}"));
        await controller.HandleAsync("primary", Json("{}"));
        var server = LocalServer();

        _page.Clear();
        await controller.HandleAsync("stopServer", Json("{}"));

        _page.WaitFor("server", s => s.GetProperty("message").GetString() == "Your server is stopped");
        // Once stopped, the status endpoint no longer answers.
        Assert.False(await PanelLink.AnswersAsync(Http, server + "/ro3emu/status", CancellationToken.None));
    }

    [Fact]
    public async Task Host_serves_friends_and_other_GMs_restart_the_server()
    {
        var client = SavedClient();
        Startable(client, false);
        using var controller = _page.Controller();
        await controller.HandleAsync("ready", Json("{}"));
        // The GM list "a, ,b" is trimmed and its blank entry dropped, as the panel's "a, b" shows.
        await controller.HandleAsync("host", Json("""{"address": "127.0.0.1", "gm": "a, ,b"}"""));
        Assert.Equal("error", _page.LastPhase);
        // The trailing < ties the match to the end of the list in the panel HTML.
        Assert.Contains("GM accounts: a, b<", await Http.GetStringAsync(LocalServer() + "/"));

        Startable(client, true);
        _page.Clear();
        // Hosting again with a different GM list must restart the server, which Restarted checks.
        await controller.HandleAsync("host", Json("""{"address": "127.0.0.1", "gm": "c"}"""));

        Assert.True(Restarted(_page));
        var message = _page.Last("state").GetProperty("message").GetString()!;
        Assert.StartsWith("Friends join with the address 127.0.0.1:", message);
        // The address is cut from the message after its fixed prefix, with the closing period
        // trimmed.
        var server = "http://" + message["Friends join with the address ".Length..].TrimEnd('.');
        Assert.Contains("GM accounts: c<", await Http.GetStringAsync(server + "/"));
        Assert.Equal(1, await PlayersAsync(server, 1));
    }

    [Fact]
    public async Task Join_plays_on_another_server_and_finds_its_panel()
    {
        // A separate server in its own folder on explicitly requested ports; finally stops it even
        // when an assert fails.
        var remote = await Flows.StartServerAsync(TempDir(), host: false, publicAddress: null, gms: [], requested: new Ports(9480, 7900));
        try
        {
            var client = SavedClient();
            using var controller = _page.Controller();
            await controller.HandleAsync("ready", Json("{}"));
            // A malformed address fails, and the message quotes it back.
            await controller.HandleAsync("join", Json("""{"address": "not a server!"}"""));
            Assert.Equal("error", _page.LastPhase);
            Assert.StartsWith("'not a server!' is not a server address.", _page.Last("state").GetProperty("message").GetString());

            // The join uses the remote server's HTTP port.
            await controller.HandleAsync("join", Json("{\"address\": \"127.0.0.1:" + remote.Ports.Http + "\"}"));

            var url = "http://127.0.0.1:" + remote.Ports.Http;
            Assert.Equal("Playing on " + url + ".", _page.Last("state").GetProperty("message").GetString());
            // The client's server.txt gets the game port, not the HTTP port used to join.
            Assert.Equal("127.0.0.1:" + remote.Ports.Game, File.ReadAllText(Path.Combine(client, "server.txt")));
            // The panel is found in the background, so the test waits for the settings message
            // that carries it.
            _page.WaitFor("settings", s => s.GetProperty("panel").GetProperty("url").GetString() == url + "/");
            Assert.Equal(1, await PlayersAsync(url, 1));
        }
        finally
        {
            Flows.StopServer(remote.Process);
        }
    }

    [Fact]
    public async Task The_local_panel_answers_while_its_server_runs()
    {
        var server = await Flows.StartServerAsync(TempDir(), host: false, publicAddress: null, gms: [], requested: Ports.Default);
        // For a non-host server, the local panel is on loopback at the HTTP port, with a trailing
        // slash.
        var panel = Flows.LocalPanelUrl(server.Ports, host: false)!;
        Assert.Equal("http://127.0.0.1:" + server.Ports.Http + "/", panel);
        Assert.True(await PanelLink.AnswersAsync(Http, panel, CancellationToken.None));

        Flows.StopServer(server.Process);

        // StopServer returns only after the process has exited.
        Assert.True(server.Process.HasExited);
        Assert.False(await PanelLink.AnswersAsync(Http, panel, CancellationToken.None));
    }

    /// <summary>
    /// A bare host gets port 8480; a host:port is kept; only http URLs pass and their path is
    /// dropped; https, ftp, junk and empty input give null.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.10", "http://203.0.113.10:8480")]
    [InlineData("play.example.com:9000", "http://play.example.com:9000")]
    [InlineData("http://play.example.com:81/panel", "http://play.example.com:81")]
    [InlineData("not a server", null)]
    [InlineData("https://play.example.com", null)]
    [InlineData("ftp://play.example.com", null)]
    [InlineData("", null)]
    public void ServerUrl_takes_addresses_and_http_urls_only(string address, string? url) => Assert.Equal(url, Flows.ServerUrl(address));

    [Fact]
    public void The_panel_row_follows_the_page_the_join_and_the_local_server()
    {
        const string local = "http://127.0.0.1:8480/";
        // A panel URL from the page is opened whatever the other arguments say.
        Assert.Equal(new PanelLink.Entry("open", "http://page/", null), PanelLink.ForLauncher("http://page/", true, true, null, true, local, true));
        // Joined and still probing: the row shows probing.
        Assert.Equal("probing", PanelLink.ForLauncher(null, true, joined: true, null, probing: true, local, false)!.State);
        // Joined, probing done and a remote panel found: that panel is opened.
        Assert.Equal(new PanelLink.Entry("open", "http://far/", null), PanelLink.ForLauncher(null, true, joined: true, "http://far/", false, local, false));
        // Joined, with no panel found: state none.
        Assert.Equal("none", PanelLink.ForLauncher(null, true, joined: true, null, false, local, false)!.State);
        // Not joined: the local panel is opened while the server runs.
        Assert.Equal(new PanelLink.Entry("open", local, null), PanelLink.ForLauncher(null, true, false, null, false, local, running: true));
        // Not joined with the server stopped: the row offers to start it.
        Assert.Equal("start", PanelLink.ForLauncher(null, true, false, null, false, local, running: false)!.State);
        // Not hosting, with no page or join, gives no row at all.
        Assert.Null(PanelLink.ForLauncher(null, host: false, false, null, false, local, false));
    }

    [Fact]
    public async Task A_server_that_never_answers_has_no_panel()
    {
        // Listens but never reads or answers, so HTTP requests to it hang until they time out.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var url = "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port;
            var waited = Stopwatch.StartNew();

            var candidates = await PanelLink.JoinCandidatesAsync(url, TimeSpan.FromSeconds(1), CancellationToken.None);

            // Even without an answer, the base URL with a slash is still a candidate.
            Assert.Equal([url + "/"], candidates);
            Assert.Null(await PanelLink.FirstAnsweringAsync(candidates, TimeSpan.FromSeconds(1), CancellationToken.None));
            // Both 1 s limits held, so the whole check ends well within 5 s.
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(5));
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public void Stop_kills_a_server_that_ignores_stop()
    {
        using var process = Process.Start(new ProcessStartInfo("sleep", "30") { RedirectStandardInput = true })!;

        // sleep does not end on its own within the 1 s, so the test expects Stop to end it by
        // force.
        process.Stop(TimeSpan.FromSeconds(1));

        Assert.True(process.HasExited);
    }
}
