namespace Ro3Emu.Setup;

/// <summary>The HTTP port (status and web panel) and the game port of a server.</summary>
public sealed record Ports(int Http, int Game)
{
    public static readonly Ports Default = new(8480, 6900);
}

/// <summary>The setup's command line.</summary>
public sealed class Options
{
    /// <summary>The game folder given with --client, or null.</summary>
    public string? Client { get; private init; }

    public Ports Ports { get; private init; } = Ports.Default;

    public static Options Parse(string[] args)
    {
        var index = Array.IndexOf(args, "--client");
        return new Options { Client = index >= 0 && index + 1 < args.Length ? args[index + 1] : null };
    }
}
