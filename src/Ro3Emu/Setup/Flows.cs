using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace Ro3Emu.Setup;

/// <summary>A server started by <see cref="Flows.StartServerAsync"/>, and the address friends join it at.</summary>
public sealed record LocalServer(Process Process, Ports Ports, string PublicHost);

/// <summary>The setup's steps: check the client, run the server, and start the game against it.</summary>
public static class Flows
{
    /// <summary>The file beside ro3.exe that tells the client which server to play on.</summary>
    private const string ServerAddressFile = "server.txt";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>How long a web panel gets to answer.</summary>
    public static TimeSpan PanelTimeout { get; } = TimeSpan.FromSeconds(3);

    /// <summary>RO3Emu's client files beside the launcher, or null when one is missing.</summary>
    public static string? HooksDll => LauncherFile("client", "Ro3Emu.ClientHooks.dll");

    public static string? LocDll => LauncherFile("client", "Ro3Emu.Loc.dll");

    private static string? LauncherFile(string folder, string name) =>
        Path.Combine(SetupHome.AppDir, folder, name) is var path && File.Exists(path) ? path : null;

    /// <summary>The client named in the options, or null.</summary>
    public static string? KnownClient(Options options) => options.Client is { } client ? Path.GetFullPath(client) : null;

    /// <summary>
    /// Throws when the client is incomplete: ro3.exe, and every file of the kept manifest, must be
    /// there; the full check also compares their sizes.
    /// </summary>
    public static void CheckClient(string client, bool full)
    {
        var bad = !ClientLocator.IsClient(client) ? "ro3.exe" : Manifest.Read(client)?.Files.FirstOrDefault(file =>
            Path.Combine(client, file.Path) is var path && (!File.Exists(path) || (full && new FileInfo(path).Length != file.Size)))?.Path;
        if (bad is not null)
        {
            throw new SetupException("The game in " + client + " is incomplete:\n" + bad, "Repair the game to download what is missing.");
        }
    }

    /// <summary>
    /// Readies the server's data folder for the client: it records the client the server reads
    /// the game from. The server fetches and checks its own map data when it starts, so
    /// <paramref name="download"/> and <paramref name="verify"/> ask nothing more here.
    /// </summary>
    public static void EnsureGameData(string client, bool download, bool verify)
    {
        Directory.CreateDirectory(SetupHome.DataDir);
        File.WriteAllText(Path.Combine(SetupHome.DataDir, "client.txt"), client);
    }

    /// <summary>
    /// Starts server/ro3emu-server.exe on the first free ports from <paramref name="requested"/>,
    /// for this PC alone or, when hosting, on every interface. Returns once its status answers;
    /// the client is then pointed at it.
    /// </summary>
    public static async Task<LocalServer> StartServerAsync(string client, bool host, string? publicAddress, IReadOnlyList<string> gms, Ports requested)
    {
        var exe = LauncherFile("server", "ro3emu-server.exe")
            ?? throw new SetupException("RO3Emu's server is missing (server/ro3emu-server.exe).", "Extract the whole RO3Emu zip again.");
        var bind = host ? IPAddress.Any : IPAddress.Loopback;
        var http = FreePort(bind, requested.Http, 0);
        var ports = new Ports(http, FreePort(bind, requested.Game, http));
        var publicHost = host ? publicAddress ?? LanAddress() ?? "127.0.0.1" : "127.0.0.1";
        List<string> args = ["--http-port", ports.Http.ToString(CultureInfo.InvariantCulture), "--game-port", ports.Game.ToString(CultureInfo.InvariantCulture), "--bind", bind.ToString(), "--data", SetupHome.DataDir];
        if (host)
        {
            args.AddRange(["--public-address", publicHost, "--gm", string.Join(',', gms)]);
        }
        var start = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardInput = true, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe) };
        SetupLog.Write("server: " + exe + " " + string.Join(' ', args));
        var process = Process.Start(start)!;
        var status = "http://127.0.0.1:" + ports.Http + "/ro3emu/status";
        for (var waited = Stopwatch.StartNew(); !await PanelLink.AnswersAsync(Http, status, CancellationToken.None); await Task.Delay(250))
        {
            if (process.HasExited || waited.Elapsed > TimeSpan.FromMinutes(1))
            {
                process.Stop(TimeSpan.FromSeconds(5));
                throw new SetupException("RO3Emu's server did not start (no answer on " + status + ").", "See setup.log in " + SetupHome.Root + ", then try again.");
            }
        }
        File.WriteAllText(Path.Combine(client, ServerAddressFile), "127.0.0.1:" + ports.Game);
        return new LocalServer(process, ports, publicHost + ":" + ports.Http);
    }

    /// <summary>The first port from <paramref name="from"/> on that is free, other than <paramref name="taken"/>.</summary>
    private static int FreePort(IPAddress bind, int from, int taken)
    {
        for (var port = from; ; port++)
        {
            try
            {
                if (port != taken)
                {
                    var listener = new TcpListener(bind, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
            }
            catch (SocketException)
            {
            }
        }
    }

    public static void StopServer(Process process) => process.Stop(TimeSpan.FromSeconds(10));

    /// <summary>Asks the server to stop ("stop" on its input), and kills it when it has not exited in time.</summary>
    public static void Stop(this Process process, TimeSpan timeout)
    {
        if (process.HasExited)
        {
            return;
        }
        try
        {
            process.StandardInput.WriteLine("stop");
        }
        catch (IOException)
        {
            // Its input is already closed; the wait below decides.
        }
        if (!process.WaitForExit(timeout))
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The server's http://host:port from an address ("host", with the default port), a
    /// "host:port" or an http URL; null for anything else.
    /// </summary>
    public static string? ServerUrl(string address)
    {
        var bare = !address.Contains("://", StringComparison.Ordinal);
        if (address.Any(char.IsWhiteSpace) || !Uri.TryCreate(bare ? "http://" + address : address, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp || uri.HostNameType is UriHostNameType.Unknown or UriHostNameType.Basic)
        {
            return null;
        }
        return "http://" + uri.Host + ":" + (bare && uri.IsDefaultPort ? Ports.Default.Http : uri.Port);
    }

    /// <summary>Asks the server at <paramref name="url"/> for its game address and points the client at it.</summary>
    public static async Task PrepareJoinAsync(string client, string url)
    {
        try
        {
            using var status = JsonDocument.Parse(await Http.GetStringAsync(url + "/ro3emu/status"));
            File.WriteAllText(Path.Combine(client, ServerAddressFile), status.RootElement.GetProperty("game").GetString());
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new SetupException("No RO3Emu server answers at " + url + ".", "Check the address with the server's owner.");
        }
    }

    /// <summary>Puts RO3Emu's client files beside ro3.exe and starts it.</summary>
    public static Process LaunchGame(string client)
    {
        foreach (var file in new[] { HooksDll, LocDll })
        {
            var source = file ?? throw new SetupException("RO3Emu's client files are missing.", "Extract the whole RO3Emu zip again.");
            File.Copy(source, Path.Combine(client, Path.GetFileName(source)), overwrite: true);
        }
        return Process.Start(new ProcessStartInfo(Path.Combine(client, "ro3.exe")) { UseShellExecute = false, WorkingDirectory = client })!;
    }

    /// <summary>This PC's address in the local network, or null.</summary>
    public static string? LanAddress() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .SelectMany(n => n.GetIPProperties().UnicastAddresses)
        .Select(a => a.Address)
        .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))?.ToString();

    /// <summary>The web panel of the server on these ports: on this PC, or at its LAN address when hosting.</summary>
    public static string? LocalPanelUrl(Ports ports, bool host) => "http://" + (host ? LanAddress() ?? "127.0.0.1" : "127.0.0.1") + ":" + ports.Http + "/";
}
