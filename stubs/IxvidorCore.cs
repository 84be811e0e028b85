/*
 * Stand-in for the Ixvidor.Core application framework, which no registry serves: only the members
 * that Ixvidor.Ipc and its example use. AddSettings binds each [SettingsSection] type that a
 * settings context serializes to the host configuration section of that name.
 */
using System.Reflection;
using System.Text.Json.Serialization;
using Confio;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core;

/// <summary>
/// The base of a module that adds settings and services to an application.
/// </summary>
public abstract class IxvidorModule
{
    /// <summary>
    /// Registers the module's settings.
    /// </summary>
    /// <param name="builder">The module builder.</param>
    public virtual void ConfigureModule(ModuleBuilder builder)
    {
    }

    /// <summary>
    /// Registers the module's services.
    /// </summary>
    /// <param name="context">The module context.</param>
    public virtual void ConfigureServices(ModuleContext context)
    {
    }
}

/// <summary>
/// Lets a module register its settings with the application.
/// </summary>
/// <param name="hostBuilder">The application's host builder.</param>
public sealed class ModuleBuilder(IHostApplicationBuilder hostBuilder)
{
    private static readonly MethodInfo Configure = typeof(OptionsConfigurationServiceCollectionExtensions)
        .GetMethod(nameof(OptionsConfigurationServiceCollectionExtensions.Configure), [typeof(IServiceCollection), typeof(IConfiguration)])!;

    /// <summary>
    /// Binds each settings type of the context to the configuration section it names.
    /// </summary>
    /// <param name="context">The settings context.</param>
    public void AddSettings(ISettingsContext context)
    {
        var types = context.GetType().GetCustomAttributesData()
            .Where(attribute => attribute.AttributeType == typeof(JsonSerializableAttribute))
            .Select(attribute => (Type)attribute.ConstructorArguments[0].Value!);
        foreach (var type in types)
        {
            if (type.GetCustomAttribute<SettingsSectionAttribute>() is { } section)
            {
                Configure.MakeGenericMethod(type)
                    .Invoke(null, [hostBuilder.Services, hostBuilder.Configuration.GetSection(section.Name)]);
            }
        }
    }
}

/// <summary>
/// Gives a module the application's services and host builder.
/// </summary>
/// <param name="hostBuilder">The application's host builder.</param>
public sealed class ModuleContext(IHostApplicationBuilder hostBuilder)
{
    /// <summary>
    /// Gets the application's service collection.
    /// </summary>
    public IServiceCollection Services => this.HostBuilder.Services;

    /// <summary>
    /// Gets the application's host builder.
    /// </summary>
    public IHostApplicationBuilder HostBuilder { get; } = hostBuilder;
}

/// <summary>
/// Holds the application's identity.
/// </summary>
/// <param name="applicationId">The application id.</param>
public sealed class ApplicationPaths(string applicationId)
{
    /// <summary>
    /// Gets the application id.
    /// </summary>
    public string ApplicationId { get; } = applicationId;
}
