/*
 * Holds the lock file open exclusively for as long as the lease lives, which makes its owner the
 * primary instance.
 */
namespace Ixvidor.Ipc.Internal;

/// <summary>
/// Represents the single-instance lease for an IPC identity.
/// </summary>
internal sealed class IpcLease : IAsyncDisposable
{
	private FileStream? stream;

	/// <summary>
	/// Attempts to acquire the lease without waiting.
	/// </summary>
	/// <param name="path">The lock file path.</param>
	/// <returns><see langword="true"/> when this process owns the lease.</returns>
	public bool TryAcquire(string path)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		Directory.CreateDirectory(Path.GetDirectoryName(path) ?? throw new InvalidOperationException("The IPC lock path has no directory."));
		try
		{
			// FileShare.None makes another process's open fail with IOException, reported as
			// false; other exception types propagate. OpenOrCreate reuses a leftover file.
			this.stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
			return true;
		}
		catch (IOException)
		{
			this.stream = null;
			return false;
		}
	}

	/// <inheritdoc />
	public ValueTask DisposeAsync()
	{
		// The exchange makes repeated disposal close the stream only once.
		Interlocked.Exchange(ref this.stream, null)?.Dispose();
		return ValueTask.CompletedTask;
	}
}
