using System.Text.Json.Serialization;

namespace Ro3Emu.Launcher;

/// <summary>
/// The launcher's trust-on-first-use memory: whether updates were signed and the last
/// verified sequence.
/// </summary>
public sealed class TrustMemory
{
    /// <summary>
    /// Stored in JSON under the fixed names "signed" and "sequence", independent of the property
    /// names.
    /// </summary>
    [JsonPropertyName("signed")] public bool Signed { get; set; }
    [JsonPropertyName("sequence")] public long Sequence { get; set; }
}
