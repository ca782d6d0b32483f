namespace Ro3Emu.Setup;

public enum UiKind
{
    Heading,
}

/// <summary>Receives what the setup code reports while it works.</summary>
public interface IUiSink
{
    void Message(UiKind kind, string text);

    /// <summary><paramref name="done"/> of <paramref name="total"/> in <paramref name="stage"/>.</summary>
    void Progress(string stage, long done, long total);
}

/// <summary>Where the setup code reports to.</summary>
public static class Ui
{
    /// <summary>Whether the setup may ask questions.</summary>
    public static bool Interactive { get; set; } = true;

    public static IUiSink? Sink { get; set; }
}
