using Confio;

namespace Ixvidor.Ipc;

/// <summary>
/// Provides IPC settings.
/// </summary>
[SettingsSection("Ipc")]
public sealed class IpcOptions
{
    /// <summary>
    /// Gets or sets a value that indicates whether the IPC module is enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Gets or sets the operating-system visible activation identity.
    /// </summary>
    public string? ApplicationId { get; set; }
}
