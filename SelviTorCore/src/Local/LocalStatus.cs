using System.Text.Json.Serialization;
using SelviTor.Core.Ai;

namespace SelviTor.Core.Local;

/// <summary>Zustand des lokalen Dienstes, wie ihn die Startseite und <c>/api/status</c> zeigen.</summary>
public sealed record LocalStatus(
    bool Running,
    int Files,
    bool Indexing,
    DateTime? LastScanUtc,
    List<string> Folders,
    string AiMode,
    string Version,
    string? Error,
    bool Paired);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LocalStatus))]
[JsonSerializable(typeof(LocalSearchResponse))]
[JsonSerializable(typeof(LocalAiResponse))]
[JsonSerializable(typeof(AiKeywordsResponse))]
public sealed partial class LocalJsonContext : JsonSerializerContext
{
}
