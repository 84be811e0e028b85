/*
 * Frames each activation envelope as a 4-byte little-endian length followed by UTF-8 JSON from the
 * source-generated context. Both directions cap the payload, and the reader rejects lengths out of
 * range, null JSON and other versions.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Ixvidor.Ipc.Internal;

/// <summary>
/// Serializes and deserializes length-prefixed activation envelopes.
/// </summary>
internal static class IpcProtocol
{
	internal const int Version = 1;
	/// <summary>
	/// 65,536 bytes.
	/// </summary>
	internal const int MaxPayloadBytes = 64 * 1024;

	internal static async ValueTask WriteAsync(Stream stream, ActivationEnvelope envelope, CancellationToken cancellationToken)
	{
		var payload = JsonSerializer.SerializeToUtf8Bytes(
			envelope,
			IpcJsonContext.Default.ActivationEnvelope);
		// Checked before any bytes are written, so an oversized envelope sends nothing.
		if (payload.Length > MaxPayloadBytes)
		{
			throw new InvalidDataException("The activation payload exceeds the IPC limit.");
		}

		var header = new byte[4];
		// For example, a 300-byte payload gets the header 2C 01 00 00.
		BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
		await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
		await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
		await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
	}

	internal static async ValueTask<ActivationEnvelope?> ReadAsync(Stream stream, CancellationToken cancellationToken)
	{
		var header = new byte[4];
		var first = await stream.ReadAsync(header, cancellationToken).ConfigureAwait(false);
		// Zero bytes at a frame boundary means the peer closed cleanly, reported as null rather
		// than an error.
		if (first == 0)
		{
			return null;
		}

		// A short first read is completed here; end of stream mid-header throws
		// EndOfStreamException.
		await stream.ReadExactlyAsync(header.AsMemory(first), cancellationToken).ConfigureAwait(false);
		var length = BinaryPrimitives.ReadInt32LittleEndian(header);
		// Zero, negative and over-cap lengths are rejected before the payload buffer is allocated.
		if (length is <= 0 or > MaxPayloadBytes)
		{
			throw new InvalidDataException("The activation payload length is invalid.");
		}

		var payload = new byte[length];
		await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
		var envelope = JsonSerializer.Deserialize(payload, IpcJsonContext.Default.ActivationEnvelope);
		if (envelope is null || envelope.Version != Version)
		{
			throw new InvalidDataException("The activation protocol version is not supported.");
		}

		return envelope;
	}
}

/// <summary>
/// Represents a versioned activation message.
/// </summary>
/// <param name="Version">The protocol version.</param>
/// <param name="Kind">The activation kind.</param>
/// <param name="Arguments">The command-line arguments.</param>
/// <param name="FilePaths">The activated file paths.</param>
/// <param name="Uri">The activation URI when present.</param>
internal sealed record ActivationEnvelope(
	int Version,
	ActivationKind Kind,
	string[] Arguments,
	string[] FilePaths,
	string? Uri);
