namespace MelneVex.Diagnostics
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MelneVex.Diagnostics.DiagnosticItem))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::MelneVex.Diagnostics.DiagnosticItem[]))]
    internal sealed partial class DiagnosticsJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
