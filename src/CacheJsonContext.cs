using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(IncludeFields = true)]
[JsonSerializable(typeof(MapControlSettings))]
[JsonSerializable(typeof(global::System.Collections.Generic.SortedDictionary<ushort, int[]>), TypeInfoPropertyName = "CountryMembership")]
[JsonSerializable(typeof(CacheToolResult))]
internal partial class CacheJsonContext : JsonSerializerContext
{
}
