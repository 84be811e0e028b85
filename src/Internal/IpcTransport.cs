/*
 * Carries activation requests between launches over a named pipe, which is a Unix socket at the
 * identity's path off Windows. The primary listens and accepts one client after another, reading
 * IpcProtocol frames until the client closes; a bad frame or a dropped client ends only that
 * connection. A later launch connects, waiting a few seconds at most, only to an endpoint that
 * its own user created, and writes one frame.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace Ixvidor.Ipc.Internal;

/// <summary>
/// Sends and receives activation requests on the endpoint of an IPC identity.
/// </summary>
internal sealed class IpcTransport
{
	/// <summary>
	/// How long a later launch waits for the primary to accept its connection.
	/// </summary>
	private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
	private readonly IpcIdentity identity;

	/// <summary>
	/// Initializes a new instance of the <see cref="IpcTransport"/> class.
	/// </summary>
	/// <param name="identity">The identity whose endpoint is used.</param>
	public IpcTransport(IpcIdentity identity)
	{
		this.identity = identity;
	}

	/// <summary>
	/// Sends one activation request to the primary instance.
	/// </summary>
	/// <param name="request">The request to send.</param>
	/// <param name="cancellationToken">The cancellation token.</param>
	/// <exception cref="IpcUnavailableException">The primary cannot be reached or written to.</exception>
	public async Task SendAsync(ActivationRequest request, CancellationToken cancellationToken)
	{
		var envelope = new ActivationEnvelope(
			IpcProtocol.Version,
			request.Kind,
			request.Arguments,
			request.FilePaths,
			request.Uri?.OriginalString);
		try
		{
			await using var client = new NamedPipeClientStream(".", this.identity.PipeName, PipeDirection.Out, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
			await client.ConnectAsync(ConnectTimeout, cancellationToken).ConfigureAwait(false);
			await IpcProtocol.WriteAsync(client, envelope, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (error is not OperationCanceledException)
		{
			throw new IpcUnavailableException("The primary instance could not be reached.", error);
		}
	}

	/// <summary>
	/// Accepts clients one after another until cancelled and hands on each request they send.
	/// </summary>
	/// <param name="received">Receives each request.</param>
	/// <param name="ready">Completed once a client can connect.</param>
	/// <param name="cancellationToken">The token that ends the loop.</param>
	public async Task ListenAsync(
		Func<ActivationRequest, CancellationToken, ValueTask> received,
		TaskCompletionSource ready,
		CancellationToken cancellationToken)
	{
		await using var server = new NamedPipeServerStream(
			this.identity.PipeName,
			PipeDirection.In,
			1,
			PipeTransmissionMode.Byte,
			PipeOptions.Asynchronous);
		ready.TrySetResult();
		while (true)
		{
			await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
			try
			{
				while (await IpcProtocol.ReadAsync(server, cancellationToken).ConfigureAwait(false) is { } envelope)
				{
					var uri = envelope.Uri is null ? null : new Uri(envelope.Uri);
					await received(
						new ActivationRequest(envelope.Kind, envelope.Arguments, envelope.FilePaths, uri),
						cancellationToken).ConfigureAwait(false);
				}
			}
			catch (Exception error) when (error is InvalidDataException or JsonException or IOException or UriFormatException
				&& !cancellationToken.IsCancellationRequested)
			{
				// Only this client's connection ends; the next client is accepted.
			}

			server.Disconnect();
		}
	}
}
