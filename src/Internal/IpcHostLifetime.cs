/*
 * Wraps the host's own IHostLifetime so IPC startup runs after it and before hosted services
 * start, and IPC stops before it does. Stop errors from both are kept and reported together.
 */
using Microsoft.Extensions.Hosting;
using System.Runtime.ExceptionServices;

namespace Ixvidor.Ipc.Internal;

/// <summary>
/// Waits for IPC startup before allowing host-owned services to start and stops IPC before host lifetime cleanup.
/// </summary>
internal sealed class IpcHostLifetime : IHostLifetime
{
	private readonly IHostLifetime lifetime;
	private readonly IpcHostedService ipc;

	/// <summary>
	/// Initializes a new instance of the <see cref="IpcHostLifetime"/> class.
	/// </summary>
	/// <param name="lifetime">The wrapped host lifetime.</param>
	/// <param name="ipc">The IPC service to coordinate.</param>
	public IpcHostLifetime(IHostLifetime lifetime, IpcHostedService ipc)
	{
		this.lifetime = lifetime;
		this.ipc = ipc;
	}

	/// <inheritdoc />
	public async Task WaitForStartAsync(CancellationToken cancellationToken)
	{
		await this.lifetime.WaitForStartAsync(cancellationToken).ConfigureAwait(false);
		// In a secondary instance this throws IpcSecondaryInstanceException, which leaves this
		// method and ends host startup.
		await this.ipc.WaitForStartAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <inheritdoc />
	public async Task StopAsync(CancellationToken cancellationToken)
	{
		Exception? failure = null;
		try
		{
			await this.ipc.StopAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error)
		{
			// The error is held so the wrapped lifetime still gets stopped.
			failure = error;
		}

		try
		{
			await this.lifetime.StopAsync(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error)
		{
			if (failure is not null)
			{
				throw new AggregateException("IPC and host lifetime shutdown both failed.", failure, error);
			}

			throw;
		}

		if (failure is not null)
		{
			// Only IPC failed, so its error is rethrown with its original stack trace.
			ExceptionDispatchInfo.Capture(failure).Throw();
		}
	}
}
