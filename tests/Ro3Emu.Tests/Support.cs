/*
 * Shared test scaffolding. A module initializer points the data folders and release URL away from
 * the real ones before any test runs. LauncherTest gives each test an empty launcher home and
 * kills leftover game and server processes. Page records the controller's posted messages for
 * lookup by type. FileServer serves an in-memory file map over loopback HTTP. Tests run one at a
 * time because they share environment variables, the launcher home and process names.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Ro3Emu.Launcher;
using Ro3Emu.Setup;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ro3Emu.Tests;

internal static class Isolation
{
    /// <summary>Keeps the tests away from the user's files and from GitHub.</summary>
    [ModuleInitializer]
    internal static void Start()
    {
        // XDG_DATA_HOME (Unix) and LOCALAPPDATA (Windows) both point at one fresh temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("ro3emu-tests").FullName);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Environment.GetEnvironmentVariable("XDG_DATA_HOME"));
        // Loopback port 1, where nothing is expected to listen, so release lookups behave as
        // offline.
        Environment.SetEnvironmentVariable("RO3EMU_RELEASES_URL", "http://127.0.0.1:1/releases");
    }
}

/// <summary>A fresh launcher home for each test; ends the game and server processes a test left.</summary>
public abstract class LauncherTest : IDisposable
{
    protected LauncherTest()
    {
        // Deletes the whole launcher home, so settings saved by an earlier test don't carry over.
        if (Directory.Exists(SetupHome.Root))
        {
            Directory.Delete(SetupHome.Root, recursive: true);
        }
    }

    public virtual void Dispose()
    {
        Kill("ro3.exe");
        Kill("ro3emu-server.exe");
    }

    /// <summary>Ends the stand-in processes of this name (scripts here, so found by their command line).</summary>
    protected static void Kill(string name)
    {
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // /proc/<pid>/cmdline holds NUL-separated arguments, so "/name\0" matches an
                // argument ending in that file name, as when a script runs by path.
                if (File.ReadAllText("/proc/" + process.Id + "/cmdline").Contains("/" + name + "\0", StringComparison.Ordinal))
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            catch (IOException)
            {
            }
        }
    }

    protected static string TempDir() => Directory.CreateTempSubdirectory("ro3emu").FullName;

    /// <summary>A game folder holding the stand-in ro3.exe, saved as the client.</summary>
    protected static string SavedClient()
    {
        var client = TempDir();
        // Copies the ro3.exe found in the app folder's client subfolder.
        File.Copy(Path.Combine(SetupHome.AppDir, "client", "ro3.exe"), Path.Combine(client, "ro3.exe"));
        // Saving ClientDir lets the next controller find this folder as the game.
        new Settings { ClientDir = client }.Save();
        return client;
    }

    protected static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;
}

/// <summary>What the window would be: it records every message the controller posts.</summary>
public sealed class Page
{
    private readonly List<JsonElement> _messages = [];

    public bool? GameRunning { get; private set; }

    public string? Picked { get; set; }

    /// <summary>
    /// Passes the exe path, Post for messages, a folder picker that returns Picked, and a callback
    /// that records whether the game runs.
    /// </summary>
    public Ro3EmuController Controller() => new(Path.Combine(SetupHome.AppDir, "Ro3EmuLauncher.exe"), Post, _ => Picked, running => GameRunning = running);

    private void Post(object message)
    {
        // Serialized and parsed again, so messages of any type can be read by property name.
        var element = JsonDocument.Parse(JsonSerializer.Serialize(message)).RootElement;
        // Locked because the controller can post from background loops while a test reads.
        lock (_messages)
        {
            _messages.Add(element);
        }
    }

    public List<JsonElement> All(string type)
    {
        lock (_messages)
        {
            // A copy is made under the lock, so callers can iterate while posts continue.
            return _messages.Where(m => m.GetProperty("type").GetString() == type).ToList();
        }
    }

    public JsonElement Last(string type) => All(type).Last();

    public string LastPhase => Last("state").GetProperty("phase").GetString()!;

    public void Clear()
    {
        lock (_messages)
        {
            _messages.Clear();
        }
    }

    /// <summary>Waits up to 10 s for a message of this type that matches.</summary>
    public JsonElement WaitFor(string type, Func<JsonElement, bool> match)
    {
        for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(50))
        {
            // LastOrDefault on this struct returns default(JsonElement), whose ValueKind is
            // Undefined; that is how "no match yet" is told apart.
            if (All(type).LastOrDefault(match) is { ValueKind: not JsonValueKind.Undefined } found)
            {
                return found;
            }
        }
        throw new TimeoutException("No matching " + type + " message.");
    }
}

/// <summary>A static file server on 127.0.0.1, as the update repository or the release list.</summary>
public sealed class FileServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public FileServer()
    {
        // Asks the OS for a free loopback port, frees it, then binds HttpListener to that URL.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The serve loop runs in the background and is not awaited.
        _ = ServeAsync();
    }

    public string Url { get; }

    public ConcurrentDictionary<string, byte[]> Files { get; } = new();

    public ConcurrentQueue<string> Requests { get; } = new();

    /// <summary>A file whose answer waits until this completes.</summary>
    public (string Name, TaskCompletionSource Gate)? Held { get; set; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            // Each request runs on its own task, so a held answer doesn't block the others.
            _ = Task.Run(async () =>
            {
                var name = context.Request.Url!.AbsolutePath.TrimStart('/');
                Requests.Enqueue(name);
                // Only the request for the held name waits on the gate.
                if (Held is { } held && held.Name == name)
                {
                    await held.Gate.Task;
                }
                if (Files.TryGetValue(name, out var bytes))
                {
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                else
                {
                    // Unknown names get 404 with an empty body.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            });
        }
    }

    /// <summary>
    /// Closing the listener ends the serve loop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
