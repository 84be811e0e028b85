/*
 * Runs the single-instance endpoint across the host's startup and shutdown phases.
 * WaitForStartAsync tries to take the lock-file lease. If another process holds it, this process
 * sends its own activation request to that process, asks the host to stop and throws
 * IpcSecondaryInstanceException. Otherwise it queues its own request, starts the listener and
 * waits for it to report ready. StartAsync resolves the handler, and StartedAsync starts the
 * dispatcher, which reads the channel and hands each request to that handler; stop and dispose
 * cache their tasks so repeat calls share one run.
 */
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ixvidor.Core;

namespace Ixvidor.Ipc.Internal;

/// <summary>
/// Owns the lifecycle of the single-instance IPC endpoint.
/// </summary>
internal sealed class IpcHostedService : IHostedLifecycleService, IAsyncDisposable
{
	private readonly IOptions<IpcOptions> options;
	private readonly ApplicationPaths paths;
	private readonly IServiceProvider services;
	private readonly IHostApplicationLifetime lifetime;
	private readonly ILogger<IpcHostedService> logger;
	/// <summary>
	/// Unbounded, so the listener's writes complete without waiting for the handler; only
	/// DispatchAsync reads, hence SingleReader.
	/// </summary>
	private readonly Channel<ActivationRequest> requests = Channel.CreateUnbounded<ActivationRequest>(
		new UnboundedChannelOptions
		{
			SingleReader = true,
		});
	private IpcLease? lease;
	/// <summary>
	/// Non-null only in the primary instance, and later phases use that as their test; linked to
	/// ApplicationStopping so host shutdown also cancels both loops.
	/// </summary>
	private CancellationTokenSource? stop;
	private Task? listener;
	private Task? dispatcher;
	private Task? stopping;
	private Task? disposal;
	private IActivationHandler? handler;

	/// <summary>
	/// Initializes a new instance of the <see cref="IpcHostedService"/> class.
	/// </summary>
	/// <param name="options">The configured IPC options.</param>
	/// <param name="paths">The application paths.</param>
	/// <param name="services">The service provider.</param>
	/// <param name="lifetime">The host application lifetime.</param>
	/// <param name="logger">The logger.</param>
	public IpcHostedService(
		IOptions<IpcOptions> options,
		ApplicationPaths paths,
		IServiceProvider services,
		IHostApplicationLifetime lifetime,
		ILogger<IpcHostedService> logger)
	{
		this.options = options;
		this.paths = paths;
		this.services = services;
		this.lifetime = lifetime;
		this.logger = logger;
	}

	/// <inheritdoc />
	public async Task WaitForStartAsync(CancellationToken cancellationToken)
	{
		cancellationToken.ThrowIfCancellationRequested();
		var settings = this.options.Value;
		if (!settings.Enabled)
		{
			return;
		}

		// A blank ApplicationId option falls back to the one from ApplicationPaths.
		var applicationId = string.IsNullOrWhiteSpace(settings.ApplicationId)
			? this.paths.ApplicationId
			: settings.ApplicationId;
		var identity = new IpcIdentity(applicationId);
		var lease = new IpcLease();
		// Failure means another process of the same user and application holds the lock file.
		if (!lease.TryAcquire(identity.LockPath))
		{
			await lease.DisposeAsync().ConfigureAwait(false);
			var transport = new IpcTransport(identity);
			await transport.SendAsync(ActivationRequest.FromCurrentProcess(), cancellationToken)
				.ConfigureAwait(false);
			this.lifetime.StopApplication();
			// Throwing stops the host from going on to start services in a process that is about
			// to exit.
			throw new IpcSecondaryInstanceException(this.lifetime.ApplicationStopping);
		}

		this.lease = lease;
		this.stop = CancellationTokenSource.CreateLinkedTokenSource(this.lifetime.ApplicationStopping);
		try
		{
			var transport = new IpcTransport(identity);
			// The process's own launch is queued before any forwarded request can arrive, and it
			// waits in the channel until StartedAsync starts the dispatcher.
			await this.requests.Writer.WriteAsync(ActivationRequest.FromCurrentProcess(), cancellationToken)
				.ConfigureAwait(false);
			var ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
			this.listener = this.ListenAsync(transport, ready, this.stop.Token);
			// If ListenAsync fails before the transport signals ready, it faults this task, so a
			// broken listener makes startup fail here.
			await ready.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
			this.logger.LogInformation("IPC primary instance started for {ApplicationId}.", applicationId);
		}
		catch (Exception error)
		{
			try
			{
				// Disposing cancels the listener and releases the lease; if that also throws, both
				// errors are wrapped, otherwise the original error is rethrown.
				await this.DisposeAsync().ConfigureAwait(false);
			}
			catch (Exception cleanupError)
			{
				throw new AggregateException("IPC startup and cleanup both failed.", error, cleanupError);
			}

			throw;
		}
	}

	/// <inheritdoc />
	public Task StartingAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}

	/// <inheritdoc />
	public Task StartAsync(CancellationToken cancellationToken)
	{
		if (this.stop is not null)
		{
			var candidates = this.services.GetServices<IActivationHandler>().ToArray();
			if (candidates.Length > 1)
			{
				// With none registered, the dispatcher still drains the channel but drops each
				// request.
				throw new InvalidOperationException("Register at most one IActivationHandler.");
			}

			this.handler = candidates.SingleOrDefault();
		}

		return Task.CompletedTask;
	}

	/// <inheritdoc />
	public Task StartedAsync(CancellationToken cancellationToken)
	{
		if (this.stop is not null)
		{
			this.dispatcher = this.DispatchAsync(this.stop.Token);
		}

		return Task.CompletedTask;
	}

	/// <inheritdoc />
	public Task StoppingAsync(CancellationToken cancellationToken)
	{
		return this.StopAsync(cancellationToken);
	}

	/// <inheritdoc />
	public Task StopAsync(CancellationToken cancellationToken)
	{
		// The host calls both StoppingAsync and StopAsync, and IpcHostLifetime calls it too; later
		// calls get the cached task.
		return this.stopping ??= this.StopCoreAsync();
	}

	/// <inheritdoc />
	public Task StoppedAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}

	private async Task StopCoreAsync()
	{
		if (this.stop is null)
		{
			return;
		}

		var cancellation = this.stop.CancelAsync();
		// Completing the writer lets ReadAllAsync finish even if the dispatcher is not at a
		// cancellation point.
		this.requests.Writer.TryComplete();
		await Task.WhenAll(cancellation, this.listener ?? Task.CompletedTask, this.dispatcher ?? Task.CompletedTask)
			.ConfigureAwait(false);
	}

	/// <inheritdoc />
	public ValueTask DisposeAsync()
	{
		return new ValueTask(this.disposal ??= this.DisposeCoreAsync());
	}

	private async Task DisposeCoreAsync()
	{
		try
		{
			// The loops are stopped before the lease is released, and the finally still releases
			// it if stopping throws.
			await this.StopAsync(CancellationToken.None).ConfigureAwait(false);
		}
		finally
		{
			if (this.lease is not null)
			{
				await this.lease.DisposeAsync().ConfigureAwait(false);
			}

			this.stop?.Dispose();
		}
	}

	private async Task ListenAsync(
		IpcTransport transport,
		TaskCompletionSource ready,
		CancellationToken cancellationToken)
	{
		try
		{
			await transport.ListenAsync(
				(request, token) => this.requests.Writer.WriteAsync(request, token),
				ready,
				cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
		catch (Exception error)
		{
			// Faults startup if it is still waiting; the logging is guarded so StopApplication is
			// reached even if the logger throws.
			ready.TrySetException(error);
			try
			{
				this.logger.LogError(error, "IPC listener stopped unexpectedly.");
			}
			catch (Exception)
			{
			}

			this.lifetime.StopApplication();
		}
	}

	private async Task DispatchAsync(CancellationToken cancellationToken)
	{
		try
		{
			// A failing handler is logged and the next request is handled; only cancellation of
			// the stop token ends the loop early.
			await foreach (var request in this.requests.Reader.ReadAllAsync(cancellationToken))
			{
				if (this.handler is not null)
				{
					try
					{
						await this.handler.HandleAsync(request, cancellationToken).ConfigureAwait(false);
					}
					catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
					{
						return;
					}
					catch (Exception error)
					{
						try
						{
							this.logger.LogError(error, "IPC activation handling failed.");
						}
						catch (Exception)
						{
						}
					}
				}
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
		}
	}
}
