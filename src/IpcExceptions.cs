/*
 * Defines the IPC exceptions. One marks a process that handed its activation to the running copy;
 * it derives from OperationCanceledException so it can carry a cancellation token. The other
 * reports that IPC cannot be used.
 */
namespace Ixvidor.Ipc;

/// <summary>
/// The exception that is raised when a secondary process forwards an activation to the primary process.
/// </summary>
public sealed class IpcSecondaryInstanceException : OperationCanceledException
{
    /// <summary>
    /// The constructors are internal, so only this assembly can raise these exceptions.
    /// </summary>
    internal IpcSecondaryInstanceException(CancellationToken cancellationToken)
        : base("The application is already running; activation was forwarded to the primary instance.", cancellationToken)
    {
    }
}

/// <summary>
/// The exception that is raised when the IPC module is unavailable.
/// </summary>
public sealed class IpcUnavailableException : InvalidOperationException
{
    internal IpcUnavailableException(string message) : base(message)
    {
    }

    internal IpcUnavailableException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
