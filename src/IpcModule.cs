/*
 * Wires IPC into the module system. It registers IpcOptions with the settings context and uses one
 * IpcHostedService as both a singleton and a hosted service. It also wraps the host lifetime in
 * IpcHostLifetime, which shares that same instance.
 */
using Confio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Ixvidor.Core;
using Ixvidor.Core.Internal;
using Ixvidor.Ipc.Internal;

namespace Ixvidor.Ipc;

/// <summary>
/// Adds inter-process activation support.
/// </summary>
public sealed class IpcModule : IxvidorModule
{
    /// <inheritdoc/>
    public override void ConfigureModule(ModuleBuilder builder)
        => builder.AddSettings(IpcSettingsContext.Default);

    /// <inheritdoc/>
    public override void ConfigureServices(ModuleContext context)
    {
        context.Services.AddOptions<IpcOptions>();
        context.Services.AddSingleton<IpcHostedService>();
        // Resolving the singleton here keeps one shared instance, where
        // AddHostedService<IpcHostedService>() would build a separate one.
        context.Services.AddHostedService(provider => provider.GetRequiredService<IpcHostedService>());
        HostLifetimeRegistration.Decorate(
            context.HostBuilder,
            (provider, lifetime) => new IpcHostLifetime(lifetime, provider.GetRequiredService<IpcHostedService>()));
    }
}
