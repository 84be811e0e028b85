using System.Text.Json.Serialization;
using Confio;

namespace Ixvidor.Ipc;

[JsonSerializable(typeof(IpcOptions))]
internal partial class IpcSettingsContext : JsonSerializerContext, ISettingsContext;
