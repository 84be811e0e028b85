namespace Ixvidor.Ipc.Internal
{
    using System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(ActivationEnvelope))]
    internal partial class IpcJsonContext : JsonSerializerContext
    {
    }
}
