using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ro3Emu.Launcher;

/// <summary>Desktop / Start-menu shortcuts that point at the launcher, named after the installed server.</summary>
public static class Shortcuts
{
    /// <summary>
    /// Creates whichever shortcuts were asked for. Returns the locations that could not be written because the
    /// shell refused — the caller reports those back to the page rather than throwing.
    /// </summary>
    public static List<string> Create(string exePath, string serverName, bool desktop, bool startMenu)
    {
        // The same cleaned name is used for both the desktop and the Start-menu link, so both end
        // up with one file name.
        var name = FileName(serverName);
        var failed = new List<string>();

        if (desktop && !TryCreate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name), exePath, serverName))
        {
            failed.Add("Desktop");
        }

        if (startMenu && !TryCreate(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), name), exePath, serverName))
        {
            failed.Add("Start menu");
        }

        return failed;
    }

    /// <summary>The server name is free text, so it may carry characters a shortcut file name cannot — strip those
    /// rather than fail the whole shortcut.</summary>
    private static string FileName(string serverName)
    {
        var invalid = Path.GetInvalidFileNameChars();

        // Only invalid characters are dropped; trimming afterwards stops a name like " x/ "
        // leaving stray spaces around the file name.
        var clean = new string(serverName.Where(c => !invalid.Contains(c)).ToArray()).Trim();

        // A name made entirely of invalid characters or spaces would leave an empty file name, so
        // a fixed fallback is used instead.
        return (clean.Length == 0 ? "RO3Emu" : clean) + ".lnk";
    }

    /// <summary>WScript.Shell is late-bound COM rather than a referenced interop assembly.</summary>
    private static bool TryCreate(string linkPath, string exePath, string serverName)
    {
        try
        {
            // The target folder may not exist yet, and the shell's Save would fail without it.
            Directory.CreateDirectory(Path.GetDirectoryName(linkPath)!);

            var type = Type.GetTypeFromProgID("WScript.Shell");

            // A null type means the ProgID is not registered, which is reported as a plain failure
            // rather than an exception.
            if (type is null)
            {
                return false;
            }

            dynamic? shell = Activator.CreateInstance(type);

            dynamic? link = shell!.CreateShortcut(linkPath);
            link.TargetPath = exePath;
            link.WorkingDirectory = Path.GetDirectoryName(exePath);
            link.IconLocation = exePath + ",0";
            link.Description = "Start " + serverName;
            link.Save();

            // Save does not report success itself, so the presence of the file on disk is what
            // decides the result.
            return File.Exists(linkPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            return false;
        }
    }
}
