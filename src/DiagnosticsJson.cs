using System.Text.Json.Serialization;

namespace MelneVex.Diagnostics;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DiagnosticItem))]
[JsonSerializable(typeof(DiagnosticItem[]))]
internal sealed partial class DiagnosticsJson : JsonSerializerContext
{
}
