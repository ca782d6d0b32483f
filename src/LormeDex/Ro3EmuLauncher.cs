/*
 * Immutable records describe an update manifest whose files carry a path, size and SHA-256 hash,
 * plus a result record.
 */
namespace LormeDex;

internal sealed record UpdateFile(string Path, long Size, string Sha256);

internal sealed record UpdateManifest(int SchemaVersion, string Version, UpdateFile[] Files);

internal sealed record UpdateResult(string Version, string Hooks, string Localization);
