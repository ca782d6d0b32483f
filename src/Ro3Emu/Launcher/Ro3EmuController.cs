/*
 * Runs the launcher page. The page sends commands to HandleAsync, and the controller answers by
 * posting anonymous objects through the _post callback: state, settings, server, progress, news,
 * notes, toast and shortcuts messages. PostState records a phase string, and the page's primary
 * button acts on that phase. While a long action runs, _busy makes further clicks do nothing. Most
 * finished work goes back to CheckAsync, which works out the phase again from the pending app
 * update, any running game, the client files and the client folder. A loop posts server status
 * every five seconds until Dispose, and setup code reports headings and throttled progress back
 * through the IUiSink members.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using Ro3Emu.Setup;
using static Ro3Emu.Setup.Flows;

namespace Ro3Emu.Launcher;

/// <summary>
/// The launcher behind the RO3Emu window. Play handles everything: update, download, server and client.
/// </summary>
public sealed class Ro3EmuController : ILauncherController, IUiSink
{
    public const string GitHubUrl = "https://github.com/zalmelor/ro3emu-server";
    public const string DiscordUrl = "https://discord.gg/example";

    private readonly string _exePath;
    private readonly Action<object> _post;
    private readonly Func<string, string?> _pickFolder;
    private readonly Action<bool> _gameRunningChanged;
    /// <summary>
    /// Per-user launcher settings: whether shortcuts were already offered and which version's
    /// release notes were last seen; saved whenever either changes.
    /// </summary>
    private readonly UserSettings _user = UserSettings.ForApp();
    /// <summary>
    /// Used for the release list and the app update download; _ping, with its shorter 3 s timeout,
    /// serves status and panel probes.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly GitHubReleases _github;
    /// <summary>
    /// Falls back to 1.0.0 when the assembly carries no version; compared against release versions
    /// to decide whether an app update is offered.
    /// </summary>
    private readonly Version _version = typeof(Ro3EmuController).Assembly.GetName().Version ?? new Version(1, 0, 0);
    /// <summary>
    /// True when a repository root is found; it suppresses app update offers and release notes.
    /// </summary>
    private readonly bool _fromSource = SetupHome.RepositoryRoot() is not null;

    private bool _started;
    /// <summary>
    /// Options parsed as if the wizard ran with "start --yes". Its Ports are requested when a
    /// server starts and give the local panel URL while no server runs.
    /// </summary>
    private readonly Options _options = Options.Parse(["start", "--yes"]);
    /// <summary>
    /// Cancelled only in Dispose; it ends the server loop, panel probes and any download. _work is
    /// linked to it and exists only during an install or app update, so "pause" cancels just that
    /// work.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private CancellationTokenSource? _work;
    /// <summary>
    /// The phase last sent by PostState; the "primary" command dispatches on it.
    /// </summary>
    private string _phase = "checking";
    private bool _busy;
    private List<GitHubReleases.Release> _releases = [];
    /// <summary>
    /// A newer release with a Windows asset. _appUpdateLater hides the offer for the rest of this
    /// session after "later".
    /// </summary>
    private GitHubReleases.Release? _appUpdate;
    private bool _appUpdateLater;
    private LocalServer? _server;
    /// <summary>
    /// "local", "host" or "join". It stays "join" after joining even though _server is then null.
    /// </summary>
    private string? _serverKind;
    private bool _serverStarting;
    /// <summary>
    /// Host address and GM list of the running server, compared by EnsureServerAsync to decide
    /// reuse.
    /// </summary>
    private string _serverSetup = "";
    private Process? _game;

    private readonly string? _panelUrl;
    private string? _joinedPanel;
    private bool _joinProbing;
    /// <summary>
    /// Incremented for each join probe, so only the newest probe may publish its result.
    /// </summary>
    private int _joinProbe;
    private readonly HttpClient _ping = new() { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// post delivers a message to the page; pickFolder shows a folder dialog with the given title
    /// and returns null when nothing is picked.
    /// </summary>
    public Ro3EmuController(string exePath, Action<object> post, Func<string, string?> pickFolder, Action<bool> gameRunningChanged, string? panelUrl = null)
    {
        _exePath = exePath;
        _panelUrl = panelUrl;
        _post = post;
        _pickFolder = pickFolder;
        _gameRunningChanged = gameRunningChanged;
        // The release list is cached in a JSON file under the setup home.
        _github = new GitHubReleases(_http, Path.Combine(SetupHome.Root, "launcher-releases.json"));
        // The wizard's prompts have no counterpart here.
        Ui.Interactive = false;
        // Setup headings and progress now reach IUiSink.Message and IUiSink.Progress; Dispose
        // clears the sink again.
        Ui.Sink = this;
    }

    public HeroImage? Hero => null;

    private string AppVersion => _version.ToString(3);

    /// <summary>
    /// Commands not listed here are ignored.
    /// </summary>
    public async Task HandleAsync(string cmd, JsonElement message)
    {
        switch (cmd)
        {
            case "ready": await OnPageReadyAsync(); break;
            case "primary":
                if (_busy) break;
                switch (_phase)
                {
                    case "appupdate": await UpdateAppAsync(); break;
                    case "nogame": await InstallGameAsync(InstallFlow.SuggestedFolder()); break;
                    // CheckAsync posts "gameupdate" only after a client folder was found, so the
                    // installer updates that folder in place.
                    case "gameupdate": await InstallGameAsync(Client()!); break;
                    case "ready": await PlayAsync("local", null, []); break;
                    // Both error and offline retry the whole check.
                    case "error": case "offline": await CheckAsync(); break;
                }
                break;
            case "later":
                _appUpdateLater = true;
                await CheckAsync();
                break;
            case "pause":
                // The running install or app update catches the resulting
                // OperationCanceledException and posts a paused state.
                _work?.Cancel();
                break;
            case "repair":
                // Repair runs the installer over the existing client folder and does nothing when
                // there is none or work is running.
                if (_busy || Client() is not { } repairDir) break;
                await InstallGameAsync(repairDir);
                break;
            case "changeDir": await ChangeDirectoryAsync(); break;
            case "openDir":
                if (Client() is { } dir && Directory.Exists(dir))
                {
                    Process.Start(new ProcessStartInfo("explorer.exe", $"\"{dir}\"") { UseShellExecute = true });
                }
                break;
            case "host":
                if (_busy) break;
                // GM names come as one comma-separated string; "a, b,,c" becomes ["a", "b", "c"].
                await PlayAsync("host", Text(message, "address"), Text(message, "gm")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? []);
                break;
            case "join":
                if (_busy) break;
                await JoinAsync(Text(message, "address") ?? "");
                break;
            case "stopServer":
                await StopServerAsync();
                // Checks again so the phase reflects the stopped server.
                await CheckAsync();
                break;
            case "shortcuts":
                CreateShortcuts(Flag(message, "desktop"), Flag(message, "startMenu"));
                break;
            case "panel":
                await OpenPanelAsync();
                break;
        }
    }

    /// <summary>
    /// True only for a JSON true; a "true" string or a missing property counts as false.
    /// </summary>
    private static bool Flag(JsonElement message, string name) => message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Gives the trimmed string, or null when the property is missing, not a string or empty. A
    /// whitespace-only value passes the length check and comes back as an empty string.
    /// </summary>
    private static string? Text(JsonElement message, string name) => message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
        ? value.GetString() is { Length: > 0 } text ? text.Trim() : null
        : null;

    /// <summary>
    /// The page may send "ready" more than once, for example after a reload. Only the first time
    /// starts the server loop, offers shortcuts and loads releases; later times repost the cached
    /// news.
    /// </summary>
    private async Task OnPageReadyAsync()
    {
        PostSettings();
        if (!_started)
        {
            _started = true;
            // Started without awaiting; it runs until _life is cancelled.
            _ = ServerLoopAsync();
            if (!_user.ShortcutsAsked)
            {
                _post(new { type = "shortcuts", cmd = "ask" });
            }
            // Releases are loaded before the check, so a pending app update is already known when
            // CheckAsync runs.
            await LoadReleasesAsync();
        }
        else
        {
            PostNews();
        }
        if (GameRunning())
        {
            ShowForeignGame();
        }
        else
        {
            await CheckAsync();
        }
    }

    /// <summary>
    /// A full snapshot for the page; release is null when no client folder is found.
    /// </summary>
    private void PostSettings()
    {
        var client = Client();
        _post(new
        {
            type = "settings",
            page = "ro3emu",
            clientDir = client ?? "",
            appVersion = AppVersion,
            profile = "RO3Emu",
            links = new object[] { new { label = "GitHub", href = GitHubUrl, icon = "code" }, new { label = "Discord", href = DiscordUrl, icon = "chat" } },
            fromSource = _fromSource,
            release = client is null ? null : ClientLocator.InstalledRelease(client),
            address = LanAddress(),
            serverRunning = _server is not null,
            serverKind = _serverKind,
            data = SetupHome.DataDir,
            panel = PanelBody(),
        });
    }

    private void PostState(string phase, string? message = null, string? title = null, object? link = null)
    {
        _phase = phase;
        // latest differs from the current version only in the appupdate phase, where it is the
        // offered release, e.g. 1.5.0 while running 1.4.2.
        var latest = phase == "appupdate" && _appUpdate?.Version is { } update ? update.ToString(3) : AppVersion;
        _post(new { type = "state", phase, appVersion = AppVersion, latest, message, title, link });
    }

    /// <summary>The client folder Play uses; the first candidate found is saved.</summary>
    private string? Client()
    {
        // A client known through the options wins and is not written to the settings.
        if (Flows.KnownClient(_options) is { } known)
        {
            return known;
        }
        var saved = Settings.Load();
        var found = ClientLocator.Candidates(saved);
        if (found.Count == 0)
        {
            return null;
        }
        // The first candidate is saved as the client folder on every call that reaches here.
        saved.ClientDir = found[0];
        saved.Save();
        return found[0];
    }

    /// <summary>
    /// Checks run in a fixed order, and the first that matches posts its phase and returns: app
    /// update, running game, RO3Emu's own DLLs, client folder, client check, then ready. It does
    /// nothing while _busy is set.
    /// </summary>
    private async Task CheckAsync()
    {
        if (_busy)
        {
            return;
        }
        PostState("checking", "Looking for the game...");
        PostSettings();
        if (_appUpdate is not null && !_appUpdateLater)
        {
            PostState("appupdate", "Only RO3Emu itself is replaced. Your game, characters and settings are kept.", "RO3Emu " + _appUpdate.Version.ToString(3) + " is available", new { label = "Later", cmd = "later" });
            return;
        }
        if (GameRunning())
        {
            ShowForeignGame();
            return;
        }
        if (Flows.HooksDll is null || Flows.LocDll is null)
        {
            PostState("error", "RO3Emu's client files are missing (" + (Flows.HooksDll is null ? "Ro3Emu.ClientHooks.dll" : "Ro3Emu.Loc.dll") + " in the client folder). Extract the whole RO3Emu zip again.", "RO3Emu is incomplete");
            return;
        }
        // The folder search runs on the thread pool.
        var client = await Task.Run(Client);
        if (client is null)
        {
            PostState("nogame", "Download it from Genesis' update servers (about 24 GB) into " + InstallFlow.SuggestedFolder() + ", or pick the folder you have.", "Ragnarok 3 not found", new { label = "Pick game folder", cmd = "changeDir" });
            return;
        }
        try
        {
            // A SetupException from the full check means the client needs an update; other
            // exceptions are not caught here.
            await Task.Run(() => Flows.CheckClient(client, full: true));
        }
        catch (SetupException e)
        {
            PostState("gameupdate", FirstLine(e.Message) + " Update it from Genesis' update servers.", "The game needs an update", new { label = "Pick another folder", cmd = "changeDir" });
            return;
        }
        var release = ClientLocator.InstalledRelease(client) ?? "release unknown";
        // The ready message differs only in whether a server is already running.
        PostState("ready", _server is not null ? "Game " + release + ". Your server is running."
            : "Game " + release + ". Play starts your own server on this PC.");
    }

    /// <summary>The first line of a setup message, joined with the line after it.</summary>
    private static string FirstLine(string text)
    {
        // Blank lines are dropped. "Client is outdated.\nExpected: 1.2" gives "Client is outdated:
        // Expected: 1.2.", a single line "Done" gives "Done.", and empty text gives "".
        var lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        if (lines.Length == 0)
        {
            return "";
        }
        var first = lines[0].TrimEnd('.');
        return lines.Length > 1 ? first.TrimEnd(':') + ": " + lines[1].TrimEnd('.') + "." : first + ".";
    }

    private async Task InstallGameAsync(string folder)
    {
        if (GameRunning())
        {
            PostState("error", "Close the game before updating it.");
            return;
        }
        // The server is stopped before _busy is set and the download starts.
        await StopServerAsync();
        _busy = true;
        // Linked to _life, so both "pause" and Dispose cancel the install.
        _work = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        // With bytes as the unit, IUiSink.Progress computes a rate and ETA for the "Downloading"
        // stage.
        _unit = "bytes";
        PostState("updating");
        var token = _work.Token;
        try
        {
            await Task.Run(() => InstallFlow.InstallAsync(folder, _options, null, token));
            // The folder is saved only once it really holds a client, so a finished download into
            // the suggested folder becomes the client folder.
            if (ClientLocator.IsClient(folder))
            {
                var saved = Settings.Load();
                saved.ClientDir = folder;
                saved.Save();
            }
            // EndWork clears _busy first, because CheckAsync returns at once while it is set.
            EndWork();
            await CheckAsync();
        }
        catch (OperationCanceledException)
        {
            EndWork();
            // A folder that already holds a client resumes as "gameupdate" against the found
            // client; otherwise "nogame" resumes into the suggested folder.
            PostState(ClientLocator.IsClient(folder) ? "gameupdate" : "nogame", "Paused. Downloaded parts are kept; continue any time.", "Download paused");
        }
        catch (Exception e)
        {
            EndWork();
            Fail(e);
        }
    }

    /// <summary>
    /// Play. Hosting starts the server first (public address and GM accounts set),
    /// then the client against it. Local starts a server of its own.
    /// </summary>
    private async Task PlayAsync(string kind, string? publicAddress, IReadOnlyList<string> gms)
    {
        var client = Client();
        if (client is null)
        {
            // With no client folder, the check shows the "nogame" phase instead.
            await CheckAsync();
            return;
        }
        if (GameRunning())
        {
            // A game already running is not launched a second time.
            PostState("running");
            return;
        }
        _busy = true;
        try
        {
            var local = await EnsureServerAsync(client, kind, publicAddress, gms);
            await LaunchAsync(client, kind == "host" ? "Friends join with the address " + local.PublicHost + "." : null);
        }
        catch (Exception e)
        {
            // Cleared again so the server row does not stay on "starting" after a failure.
            _serverStarting = false;
            Fail(e);
        }
        finally
        {
            _busy = false;
            PostServer();
        }
    }

    /// <summary>
    /// The server for this mode, started with its setup already in place. Stopping and
    /// restarting per launch would hit UAC, a firewall dialog and the very first maps'
    /// download all over again.
    ///
    /// A running server is reused only while its mode and setup are unchanged.
    /// </summary>
    private async Task<LocalServer> EnsureServerAsync(string client, string kind, string? publicAddress, IReadOnlyList<string> gms)
    {
        var setup = kind == "host" ? publicAddress + "|" + string.Join(',', gms) : "";
        // Reused when mode and key match and its process has not exited. A server whose Process is
        // null also matches this pattern.
        if (_server is { Process: not { HasExited: true } } current && _serverKind == kind && _serverSetup == setup)
        {
            return current;
        }
        await StopServerAsync();
        _unit = "items";
        PostState("working", null, "Getting ready");
        await Task.Run(() =>
        {
            // Client files are checked and game data verified without downloading before the
            // server starts.
            Flows.CheckClient(client, full: true);
            Flows.EnsureGameData(client, download: false, verify: true);
        });
        _unit = "none";
        // While set, PostServer shows the server as starting.
        _serverStarting = true;
        PostServer();
        try
        {
            var local = await Task.Run(() => Flows.StartServerAsync(client, host: kind == "host", publicAddress: publicAddress, gms: gms, requested: _options.Ports));
            _server = local;
            _serverKind = kind;
            _serverSetup = setup;
            _serverStarting = false;
            PostServer();
            PostSettings();
            return local;
        }
        catch
        {
            _serverStarting = false;
            throw;
        }
    }

    /// <summary>Starts the local server without the game.</summary>
    private async Task<bool> StartServerOnlyAsync()
    {
        if (Client() is not { } client)
        {
            await CheckAsync();
            return false;
        }
        _busy = true;
        try
        {
            await EnsureServerAsync(client, "local", null, []);
        }
        catch (Exception e)
        {
            _serverStarting = false;
            Fail(e);
            return false;
        }
        finally
        {
            _busy = false;
            PostServer();
        }
        // Runs after the finally block, so _busy is already clear and the check is not skipped.
        await CheckAsync();
        return true;
    }

    /// <summary>
    /// Plays on someone else's server; the client is prepared for that server first.
    /// </summary>
    private async Task JoinAsync(string address)
    {
        // A null URL means the text could not be read as a server address.
        var url = Flows.ServerUrl(address);
        if (url is null)
        {
            PostState("error", "'" + address + "' is not a server address. Use the address the server owner gave you, for example 203.0.113.10.");
            return;
        }
        if (Client() is not { } client)
        {
            await CheckAsync();
            return;
        }
        _busy = true;
        try
        {
            // Your own server is stopped before playing on someone else's.
            await StopServerAsync();
            _unit = "none";
            PostState("working", null, "Contacting " + url);
            await Task.Run(() =>
            {
                // A lighter check than the full one used for local play and hosting.
                Flows.CheckClient(client, full: false);
                // Task.Run unwraps the returned task, so the await also waits for the join
                // preparation.
                return Flows.PrepareJoinAsync(client, url);
            });
            _serverKind = "join";
            // The panel probe runs in the background; the game starts without waiting for it.
            _ = FindJoinedPanelAsync(url);
            await LaunchAsync(client, "Playing on " + url + ".");
        }
        catch (Exception e)
        {
            Fail(e);
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Starts ro3.exe and follows it until it exits.
    /// </summary>
    private async Task LaunchAsync(string client, string? note)
    {
        PostState("launching", note);
        var game = await Task.Run(() => Flows.LaunchGame(client));
        _game = game;
        game.EnableRaisingEvents = true;
        // Exited is raised off the UI thread, so handling is marshalled to the application
        // dispatcher.
        game.Exited += (_, _) => _ = Application.Current!.Dispatcher.InvokeAsync(() => OnGameExitedAsync(game));
        PostState("running", note);
        // Tells the host window that a game now runs; OnGameExitedAsync reports false again.
        _gameRunningChanged(true);
    }

    private async Task OnGameExitedAsync(Process game)
    {
        // Clears _game only when it is still this process, so the exit of an older game cannot
        // clear a newer launch.
        if (ReferenceEquals(_game, game))
        {
            _game = null;
        }
        game.Dispose();
        _gameRunningChanged(false);
        await CheckAsync();
    }

    /// <summary>
    /// Counts any process named ro3, whether this launcher started it or not.
    /// </summary>
    private static bool GameRunning() => Process.GetProcessesByName("ro3").Length > 0;

    /// <summary>A game this launcher did not start. Watched, so the launcher checks again once the client closes.</summary>
    private void ShowForeignGame()
    {
        PostState("running");
        foreach (var process in Process.GetProcessesByName("ro3"))
        {
            // Our own game is skipped; LaunchAsync already watches it.
            if (_game is not null && process.Id == _game.Id)
            {
                process.Dispose();
                continue;
            }
            try
            {
                process.EnableRaisingEvents = true;
                process.Exited += (_, _) => _ = Application.Current!.Dispatcher.InvokeAsync(async () =>
                {
                    process.Dispose();
                    // Checks again only when no game of ours is tracked and no ro3 process is
                    // left.
                    if (_game is null && !GameRunning())
                    {
                        await CheckAsync();
                    }
                });
            }
            catch (Exception e) when (e is InvalidOperationException or Win32Exception)
            {
                process.Dispose();
            }
        }
    }

    private async Task StopServerAsync()
    {
        if (_server is not { } server)
        {
            return;
        }
        // Fields are cleared before the stop is awaited, so code running meanwhile already sees no
        // server.
        _server = null;
        _serverKind = null;
        if (server.Process is { } process)
        {
            await Task.Run(() => Flows.StopServer(process));
        }
        PostServer();
        PostSettings();
    }

    private void Fail(Exception e)
    {
        SetupLog.Write("launcher: " + e);
        // The log gets the full exception; the page gets the first lines of a SetupException plus
        // its Fix text, or the plain message otherwise.
        var message = e is SetupException setup ? FirstLine(setup.Message) + " " + setup.Fix : e.Message;
        PostState("error", message);
    }

    private void EndWork()
    {
        _work?.Dispose();
        _work = null;
        _busy = false;
    }

    private async Task ChangeDirectoryAsync()
    {
        if (_busy)
        {
            return;
        }
        if (_pickFolder("Ragnarok 3 game folder (the one with ro3.exe)") is not { } picked)
        {
            return;
        }
        // Accepts the picked folder or its ROO_PC subfolder, so picking D:\Games\RO3 works when
        // ro3.exe sits in D:\Games\RO3\ROO_PC.
        var client = new[] { picked, Path.Combine(picked, "ROO_PC") }.FirstOrDefault(ClientLocator.IsClient);
        if (client is null)
        {
            PostState("nogame", picked + " has no ro3.exe. Pick the folder that contains it, or download the game.", "That is not the game folder", new { label = "Pick game folder", cmd = "changeDir" });
            return;
        }
        var saved = Settings.Load();
        saved.ClientDir = Path.GetFullPath(client);
        saved.Save();
        // The running server belongs to the old client folder, so it is stopped before the check.
        await StopServerAsync();
        PostSettings();
        await CheckAsync();
    }

    /// <summary>The web panel row.</summary>
    private PanelLink.Entry? PanelEntry() => PanelLink.ForLauncher(
        pageUrl: _panelUrl,
        host: true,
        joined: _serverKind == "join",
        probedUrl: _joinedPanel,
        probing: _joinProbing,
        localUrl: LocalPanel(),
        running: _server is { Process: not { HasExited: true } });

    /// <summary>The panel of the server Play runs now or would run.</summary>
    private string? LocalPanel() => Flows.LocalPanelUrl(_server?.Ports ?? _options.Ports, _serverKind == "host");

    private object? PanelBody()
    {
        var panel = PanelEntry();
        // Only the fields the page shows; null when there is no panel row.
        return panel is null ? null : new { state = panel.State, url = panel.Url, hint = panel.Hint };
    }

    /// <summary>
    /// Opens the server's web panel, starting the local server first when it is needed.
    /// The local server's panel is checked before it is opened.
    /// </summary>
    private async Task OpenPanelAsync()
    {
        var panel = PanelEntry();
        // "start" means the panel belongs to a local server that is not running yet. It is started
        // only from the ready phase and when no work runs.
        if (panel?.State == "start")
        {
            if (_busy || _phase != "ready")
            {
                Toast("Your server is not running. Press Play to start it, then open the web panel.");
                return;
            }
            if (!await StartServerOnlyAsync())
            {
                return;
            }
            // Read again, because the started server changes the state and URL.
            panel = PanelEntry();
        }
        if (panel?.State != "open" || panel.Url is not { } url)
        {
            if (panel?.Hint is { } hint)
            {
                Toast(hint);
            }
            return;
        }
        // Only the local panel is probed before opening; a joined server's panel was already found
        // answering by FindJoinedPanelAsync.
        if (url == LocalPanel() && !await PanelLink.AnswersAsync(_ping, url, _life.Token))
        {
            Toast("Your server's web panel does not answer on " + url + ". It may be turned off in the server's settings.");
            return;
        }
        MainWindow.OpenExternal(url);
    }

    /// <summary>
    /// Finds the dashboard of a server the player joined. By the time one answers the player
    /// may have joined another server, so every probe of an older server is dropped rather
    /// than reported.
    /// </summary>
    private async Task FindJoinedPanelAsync(string serverUrl)
    {
        // Example: joining A takes probe 1 and joining B takes probe 2. When A's answer arrives, 1
        // differs from 2 and it is dropped, and _joinProbing stays true until B's probe finishes.
        var probe = ++_joinProbe;
        _joinedPanel = null;
        _joinProbing = true;
        // Posts the probing state so the page can show that the panel is being looked for.
        PostSettings();
        // Candidate URLs are built from the server address, then the first one that answers within
        // the panel timeout wins; null when none does.
        var found = await PanelLink.FirstAnsweringAsync(await PanelLink.JoinCandidatesAsync(serverUrl, Flows.PanelTimeout, _life.Token), Flows.PanelTimeout, _life.Token);
        if (probe != _joinProbe)
        {
            return;
        }
        _joinedPanel = found;
        _joinProbing = false;
        SetupLog.Write("launcher: web panel of " + serverUrl + ": " + (found ?? "none"));
        PostSettings();
    }

    // Shows a short message in the page.
    private void Toast(string text) => _post(new { type = "toast", text });

    /// <summary>
    /// Refreshes the server row every five seconds. Task.Delay throws when _life is cancelled,
    /// which ends the loop.
    /// </summary>
    private async Task ServerLoopAsync()
    {
        while (!_life.IsCancellationRequested)
        {
            PostServer();
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), _life.Token);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The row shows one of three states: starting, running with a player count, or stopped.
    /// </summary>
    private void PostServer()
    {
        if (_serverStarting)
        {
            _post(new { type = "server", running = false, busy = true, message = "Your server is starting" });
            return;
        }
        if (_server is { Process: not { HasExited: true } } current)
        {
            // The running row is posted once the player count request finishes.
            _ = PostPlayersAsync(current);
            return;
        }
        if (_server is { Process.HasExited: true })
        {
            // A server whose process exited is forgotten here, so the next Play starts a new one.
            _server = null;
            _serverKind = null;
        }
        _post(new { type = "server", running = false, message = _serverKind == "join" ? "Playing on another server" : "Your server is stopped" });
    }

    /// <summary>
    /// Asks the server's status endpoint on the local HTTP port for a "players" integer.
    /// </summary>
    private async Task PostPlayersAsync(LocalServer server)
    {
        int? players = null;
        try
        {
            using var status = await _ping.GetAsync("http://127.0.0.1:" + server.Ports.Http + "/ro3emu/status", _life.Token);
            if (status.IsSuccessStatusCode)
            {
                using var json = JsonDocument.Parse(await status.Content.ReadAsStringAsync(_life.Token));
                if (json.RootElement.TryGetProperty("players", out var count) && count.TryGetInt32(out var n))
                {
                    players = n;
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
        }
        _post(new { type = "server", running = true, players, message = _serverKind == "host" ? "Hosting on " + server.PublicHost : "Your server is running" });
    }

    private async Task LoadReleasesAsync()
    {
        _releases = await _github.LoadAsync(_life.Token);
        PostNews();
        // Picks the highest version among releases that have both a version and a Windows asset.
        var latest = _releases.Where(r => r.Version is not null && r.Windows is not null).MaxBy(r => r.Version);
        // Offered only when that version is newer than this build and the launcher does not run
        // from source.
        if (!_fromSource && latest?.Version is { } v && v > _version)
        {
            _appUpdate = latest;
        }
        ShowNotesIfNew();
    }

    /// <summary>
    /// The four first releases; an unset publish date is sent as null.
    /// </summary>
    private void PostNews() => _post(new
    {
        type = "news",
        releases = _releases.Take(4).Select(r => new
        {
            label = "Release",
            date = r.Published == default ? null : r.Published.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            name = r.Name,
            body = GitHubReleases.Summary(r.Body),
            href = r.Url,
        }),
    });

    private void ShowNotesIfNew()
    {
        // The current version is recorded as seen before deciding whether to show notes.
        var current = AppVersion;
        var seen = _user.AppNotesSeenVersion;
        if (seen != current)
        {
            _user.AppNotesSeenVersion = current;
            _user.Save();
        }
        // Notes appear only after an update: the first run has no seen version, so nothing shows.
        // With seen 1.3.0 and current 1.4.0, the points of the 1.4.0 release are posted.
        if (seen is null || seen == current || _fromSource)
        {
            return;
        }
        var notes = _releases.FirstOrDefault(r => r.Version?.ToString(3) == current);
        if (notes is not null && GitHubReleases.Points(notes.Body) is { Count: > 0 } points)
        {
            _post(new { type = "notes", version = current, points });
        }
    }

    private async Task UpdateAppAsync()
    {
        // Without an offered release that has a Windows asset, nothing happens.
        if (_appUpdate?.Windows is not { } asset)
        {
            return;
        }
        if (GameRunning())
        {
            PostState("error", "Close the game before updating RO3Emu.");
            return;
        }
        _busy = true;
        _work = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _unit = "bytes";
        PostState("updating", null, "Downloading RO3Emu " + _appUpdate.Version.ToString(3));
        try
        {
            var meter = new SpeedMeter();
            var progress = new Progress<(long done, long total)>(p =>
            {
                // At most one post every 150 ms, except the final one where done reaches total;
                // the stopwatch is shared with IUiSink.Progress.
                if (_sinceProgress.ElapsedMilliseconds < 150 && p.done < p.total)
                {
                    return;
                }
                _sinceProgress.Restart();
                var (rate, eta) = meter.Sample(p.done, p.total);
                _post(new { type = "progress", task = "Downloading RO3Emu", done = p.done, total = p.total, rate, eta, unit = "bytes" });
            });
            var zip = await _github.DownloadAsync(asset, SetupHome.DownloadDir, progress, _work.Token);
            // The server is stopped only after the download finishes, so a paused or failed
            // download leaves it running.
            await StopServerAsync();
            _post(new { type = "progress", task = "Installing the update", done = 0, total = 0, unit = "none" });
            // The launcher files are replaced while this process runs. Next, the new instance takes
            // over and this one shuts down; a new instance that does not start is rolled back.
            await Task.Run(() => GitHubReleases.Apply(zip, SetupHome.AppDir));
            // A leftover zip is not an error.
            try { File.Delete(zip); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            // When the new instance fails to start, the work ends and an error is shown.
            if (!await App.HandOverToAsync(_exePath))
            {
                EndWork();
                PostState("error", "RO3Emu " + _appUpdate.Version.ToString(3) + " did not start, so the update was undone.");
            }
        }
        catch (OperationCanceledException)
        {
            EndWork();
            PostState("appupdate", "Paused. Start the update again any time.", "RO3Emu " + _appUpdate.Version.ToString(3) + " is available", new { label = "Later", cmd = "later" });
        }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            EndWork();
            PostState("error", "The update could not be installed: " + e.Message + " Nothing was changed.");
        }
    }

    private void CreateShortcuts(bool desktop, bool startMenu)
    {
        // With neither box ticked nothing is created, but the question is still marked as asked so
        // it is not repeated.
        var failed = desktop || startMenu ? Shortcuts.Create(_exePath, "RO3Emu", desktop, startMenu) : [];
        _user.ShortcutsAsked = true;
        _user.Save();
        // "done" means no shortcut failed; failed lists those that could not be created.
        _post(new { type = "shortcuts", status = failed.Count == 0 ? "done" : "error", created = desktop || startMenu, failed });
    }

    // IUiSink: headings and progress of the setup code, relayed to the page.
    void IUiSink.Message(UiKind kind, string text)
    {
        // Only headings are used. Each becomes the current stage and is shown as indeterminate
        // progress in the working and updating phases.
        if (kind == UiKind.Heading)
        {
            _stage = text;
            if (_phase is "working" or "updating")
            {
                _post(new { type = "progress", task = text, done = 0, total = 0, unit = "none" });
            }
        }
    }

    /// <summary>
    /// Rate meter for the setup "Downloading" stage; the app update uses its own meter.
    /// </summary>
    private readonly SpeedMeter _meter = new();
    private readonly Stopwatch _sinceProgress = Stopwatch.StartNew();
    /// <summary>
    /// Set by each action before setup code runs: "bytes" for installs, "items" while preparing the
    /// server, "none" for steps without counts.
    /// </summary>
    private string _unit = "bytes";
    private string _stage = "";

    void IUiSink.Progress(string stage, long done, long total)
    {
        // Posts are throttled to one per 150 ms. A new stage or done reaching total always gets
        // through.
        if (_sinceProgress.ElapsedMilliseconds < 150 && done < total && stage == _stage)
        {
            return;
        }
        _sinceProgress.Restart();
        _stage = stage;
        var unit = _unit;
        // Stages starting with "Loading" count items whatever the current unit is.
        if (stage.StartsWith("Loading", StringComparison.Ordinal))
        {
            unit = "items";
        }
        // Rate and ETA are computed only for a byte download; otherwise both are zero.
        var (rate, eta) = unit == "bytes" && stage == "Downloading" ? _meter.Sample(done, total) : (0.0, 0.0);
        _post(new { type = "progress", task = stage, done, total, rate, eta, unit });
    }

    public void Dispose()
    {
        // Cancelling _life also cancels the linked _work, the server loop and any probe.
        _life.Cancel();
        _work?.Cancel();
        Ui.Sink = null;
        var process = _server?.Process;
        if (process is not null)
        {
            try
            {
                // Waits up to 8 s for the server; a failure is only logged, so closing goes on.
                process.Stop(TimeSpan.FromSeconds(8));
                process.Dispose();
            }
            catch (Exception e)
            {
                SetupLog.Write("stop on close: " + e.Message);
            }
        }
        // The game process object is released; the game itself keeps running.
        _game?.Dispose();
        _http.Dispose();
        _ping.Dispose();
    }
}
