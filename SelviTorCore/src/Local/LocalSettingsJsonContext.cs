using System.Text.Json.Serialization;

namespace SelviTor.Core.Local;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(LocalSettings))]
public sealed partial class LocalSettingsJsonContext : JsonSerializerContext
{
}
