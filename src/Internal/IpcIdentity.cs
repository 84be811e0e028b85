/*
 * Turns an application id and the current user name into one hashed name, then builds from it a
 * pipe name on Windows or elsewhere a socket path in the user's own runtime folder
 * ($XDG_RUNTIME_DIR), or under /tmp where there is none, and a lock file path under local
 * application data.
 */
using System.Security.Cryptography;
using System.Text;

namespace Ixvidor.Ipc.Internal;

/// <summary>
/// Derives user-scoped IPC names from an application identity.
/// </summary>
internal sealed class IpcIdentity
{
	/// <summary>
	/// Initializes a new instance of the <see cref="IpcIdentity"/> class.
	/// </summary>
	/// <param name="applicationId">The application identity.</param>
	public IpcIdentity(string applicationId)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
		this.ApplicationId = applicationId;
		// The NUL separator keeps "ab"+"c" and "a"+"bc" from hashing alike; the result is 64
		// lowercase hex characters.
		this.Name = CreateName(applicationId, Environment.UserName);
		// Only the user can create files in the runtime folder, so no other user takes the path first.
		this.PipeName = OperatingSystem.IsWindows()
			? $"ixvidor-ipc-{this.Name}"
			: Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } runtime ? runtime : "/tmp", $"ixvidor-ipc-{this.Name}.sock");
		// DoNotVerify returns the path even if the folder does not exist yet; an empty result
		// falls back to the temp directory.
		var directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
		if (string.IsNullOrWhiteSpace(directory))
		{
			directory = Path.GetTempPath();
		}

		// For example LocalAppData/Ixvidor/Ipc/<64 hex chars>.lock; the same path is used by every
		// launch of the same user and application.
		this.LockPath = Path.Combine(directory, "Ixvidor", "Ipc", $"{this.Name}.lock");
	}

	/// <summary>
	/// Gets the application identity.
	/// </summary>
	public string ApplicationId { get; }

	/// <summary>
	/// Gets the user-scoped endpoint name.
	/// </summary>
	public string Name { get; }

	/// <summary>
	/// Gets the pipe name or socket path.
	/// </summary>
	public string PipeName { get; }

	/// <summary>
	/// Gets the lease file path.
	/// </summary>
	public string LockPath { get; }

	private static string CreateName(string applicationId, string userName)
	{
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{applicationId}\0{userName}")))
			.ToLowerInvariant();
	}
}
