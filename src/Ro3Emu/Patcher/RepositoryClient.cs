using System.Net;

namespace Ro3Emu.Patcher;

/// <summary>The game's update repository: plain files under one address.</summary>
public sealed class RepositoryClient
{
    private const string BuiltInAddress = "https://ro3emu.example/repository/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly Uri _base;

    /// <summary>The repository at <paramref name="baseAddress"/>, else at RO3EMU_REPOSITORY_URL, else the built-in one.</summary>
    public RepositoryClient(string? baseAddress = null)
    {
        var address = baseAddress ?? (Environment.GetEnvironmentVariable("RO3EMU_REPOSITORY_URL") is { Length: > 0 } pinned ? pinned : BuiltInAddress);
        _base = new Uri(address.EndsWith('/') ? address : address + "/");
    }

    /// <summary>Only https, or plain http to this PC, is trusted.</summary>
    public static bool Allowed(Uri uri) => uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    /// <summary>A file's bytes, or null when the repository has no such file. A name holding "://" is a whole address.</summary>
    public async Task<byte[]?> TryGetBytesAsync(string name, CancellationToken ct)
    {
        using var response = await Http.GetAsync(Address(name), ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>Downloads a file to <paramref name="path"/>, reporting each block of bytes as it is written.</summary>
    public async Task DownloadAsync(string name, string path, Action<long> written, CancellationToken ct)
    {
        using var response = await Http.GetAsync(Address(name), HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = File.Create(path);
        var buffer = new byte[64 * 1024];
        for (int read; (read = await source.ReadAsync(buffer, ct)) > 0;)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            written(read);
        }
    }

    private Uri Address(string name)
    {
        var uri = name.Contains("://", StringComparison.Ordinal) ? new Uri(name) : new Uri(_base, name);
        return Allowed(uri) ? uri : throw new HttpRequestException(uri + " is not an allowed address: https, or http on this PC only.");
    }
}
