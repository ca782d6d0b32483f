namespace LormeDex;

/// <summary>The patch feed as PatchFeed reads it: a schema version and the patches.</summary>
internal sealed record PatchDocument(int SchemaVersion, PatchEntry?[]? Patches);

/// <summary>One patch of the feed; every field may be missing until PatchFeed.Parse checks it.</summary>
internal sealed record PatchEntry(string? Id, string? Version, string? Title, string? Summary, string? Date, string[]? Changes);

/// <summary>The feed that was loaded and where it came from.</summary>
internal sealed record PatchResult(PatchDocument Document, string Source);
