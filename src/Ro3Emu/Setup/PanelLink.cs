using System.Text.Json;

namespace Ro3Emu.Setup;

/// <summary>The server's web panel: where it is, and whether it answers.</summary>
public static class PanelLink
{
    /// <summary>The panel row: State "open" (Url answers), "start" (the server must start first), "probing" or "none"; Hint says why.</summary>
    public sealed record Entry(string State, string? Url, string? Hint);

    /// <summary>
    /// The panel the launcher offers: the page's own, else the joined server's once probed,
    /// else this PC's server (when this launcher can host), null when there is none.
    /// </summary>
    public static Entry? ForLauncher(string? pageUrl, bool host, bool joined, string? probedUrl, bool probing, string? localUrl, bool running)
    {
        if (pageUrl is not null)
        {
            return new Entry("open", pageUrl, null);
        }
        if (joined)
        {
            return probing ? new Entry("probing", null, "Looking for the server's web panel...")
                : probedUrl is not null ? new Entry("open", probedUrl, null)
                : new Entry("none", null, "The server you joined has no web panel that answers.");
        }
        if (!host || localUrl is null)
        {
            return null;
        }
        return running ? new Entry("open", localUrl, null) : new Entry("start", localUrl, "Your server is not running. Press Play to start it, then open the web panel.");
    }

    public static async Task<bool> AnswersAsync(HttpClient http, string url, CancellationToken ct)
    {
        try
        {
            using var response = await http.GetAsync(url, ct);
            return response.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    /// <summary>Where the joined server's panel may be: the address its status names, then the server itself.</summary>
    public static async Task<List<string>> JoinCandidatesAsync(string serverUrl, TimeSpan timeout, CancellationToken ct)
    {
        List<string> candidates = [serverUrl + "/"];
        try
        {
            using var http = new HttpClient { Timeout = timeout };
            using var status = JsonDocument.Parse(await http.GetStringAsync(serverUrl + "/ro3emu/status", ct));
            if (status.RootElement.TryGetProperty("panel", out var panel) && panel.GetString() is { Length: > 0 } named)
            {
                candidates.Insert(0, named);
            }
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
        }
        return candidates;
    }

    /// <summary>The first candidate that answers within <paramref name="timeout"/>, or null.</summary>
    public static async Task<string?> FirstAnsweringAsync(IEnumerable<string> candidates, TimeSpan timeout, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = timeout };
        foreach (var url in candidates)
        {
            if (await AnswersAsync(http, url, ct))
            {
                return url;
            }
        }
        return null;
    }
}
