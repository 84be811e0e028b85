/*
 * Stand-in for the Ixvidor.Core framework's host lifetime registration, which no registry serves:
 * it replaces the registered IHostLifetime with a decorator around it, through Scrutor.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core.Internal;

/// <summary>
/// Wraps the host lifetime that the application registered.
/// </summary>
public static class HostLifetimeRegistration
{
    /// <summary>
    /// Replaces the registered <see cref="IHostLifetime"/> with the decorator's result around it.
    /// </summary>
    /// <param name="builder">The application's host builder.</param>
    /// <param name="decorate">Builds the decorator from the services and the original lifetime.</param>
    public static void Decorate(IHostApplicationBuilder builder, Func<IServiceProvider, IHostLifetime, IHostLifetime> decorate)
        => builder.Services.Decorate<IHostLifetime>((lifetime, provider) => decorate(provider, lifetime));
}
