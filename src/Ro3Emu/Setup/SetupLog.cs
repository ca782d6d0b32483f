namespace Ro3Emu.Setup;

/// <summary>The setup log, setup.log under <see cref="SetupHome.Root"/>.</summary>
public static class SetupLog
{
    private static readonly object Gate = new();

    public static void Write(string text)
    {
        // A log that cannot be written never fails the work it describes.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(SetupHome.Root);
                File.AppendAllText(Path.Combine(SetupHome.Root, "setup.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>A setup step that failed: what is wrong, and what the player can do about it.</summary>
public sealed class SetupException(string message, string fix) : Exception(message)
{
    public string Fix { get; } = fix;
}
