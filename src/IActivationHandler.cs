/*
 * Declares the application's handler for activations that reach the primary instance: its own
 * launch and each one forwarded by a later launch.
 */
namespace Ixvidor.Ipc;

/// <summary>
/// Handles activations received by the primary application instance.
/// </summary>
public interface IActivationHandler
{
    /// <summary>
    /// Handles one activation request.
    /// </summary>
    /// <param name="request">The activation request.</param>
    /// <param name="cancellationToken">The token that is cancelled when IPC stops.</param>
    /// <returns>A task that completes when the request has been handled.</returns>
    Task HandleAsync(ActivationRequest request, CancellationToken cancellationToken);
}
