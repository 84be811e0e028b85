/*
 * Lets a host application builder change IpcOptions in code through a callback.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Ipc;

/// <summary>
/// Provides extension methods for configuring IPC in a host application.
/// </summary>
public static class IpcExtensions
{
    /// <summary>
    /// Configures IPC options for the host application builder.
    /// </summary>
    /// <param name="builder">The host application builder whose services are configured.</param>
    /// <param name="configure">The callback that applies changes to <see cref="IpcOptions"/>.</param>
    /// <returns>The same <see cref="IHostApplicationBuilder"/> instance.</returns>
    public static IHostApplicationBuilder ConfigureIpc(
        this IHostApplicationBuilder builder,
        Action<IpcOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(configure);

        // PostConfigure runs after all Configure actions registered for IpcOptions, so this
        // callback's values override theirs. Calling AddOptions again is harmless, since IpcModule
        // registers the same options.
        builder.Services
            .AddOptions<IpcOptions>()
            .PostConfigure(configure);
        return builder;
    }
}
