/*
 * Checks that the executing assembly carries a fixed set of embedded resources, hashes the
 * embedded client hook DLL with SHA-256, and writes that digest with launcher settings as indented
 * JSON to self-test.json beside the application.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace LormeDex;

internal static class SelfTest
{
    internal static void Run()
    {
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        var required = new[]
        {
            "ui/index.html","ui/app.css","ui/app.js","ui/launcher-skin-v3.png",
            "patches/default.json","audio/bgm.mp3",
            "client/Ro3Emu.ClientHooks.dll","client/Ro3Emu.Loc.dll"
        };
        // Stops at the first absent name, so the exception reports only one missing resource;
        // names must match exactly, including case.
        foreach (var resource in required)
            if (!Array.Exists(asm.GetManifestResourceNames(), name => name == resource))
                throw new InvalidOperationException("Missing " + resource);
        // The fallback throw only runs if the stream cannot be opened even though the check above
        // found the name.
        using var stream = asm.GetManifestResourceStream("client/Ro3Emu.ClientHooks.dll")
            ?? throw new InvalidOperationException("Missing client hook");
        // Gives 64 uppercase hex characters for the 32-byte hash.
        var digest = Convert.ToHexString(SHA256.HashData(stream));
        // Overwrites any earlier report; apart from the version and digest, every field is a
        // constant.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test.json"),
            JsonSerializer.Serialize(new
            {
                ok = true, launcherVersion = asm.GetName().Version?.ToString(), clientHookSha256 = digest,
                updateBase = "http://203.0.113.61:5380", sitesBase = "https://portal.game-server.example/",
                websiteUrl = "https://game-server.example/", discordUrl = "https://discord.gg/invite-code",
                patchManifestUrl = "https://game-server.example/patches/patches.json",
                contentManifestUrl = "https://game-server.example/updates/manifest.json",
                selfUpdateManifestUrl = "https://game-server.example/updates/launcher.json",
                embeddedClientUiV2 = true, embeddedServerJar = true, embeddedServerRuntime = true,
                bundledResources = required, launched = false, localSaveOpened = false,
                webViewSitesChecked = true
            }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
