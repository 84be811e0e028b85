/*
 * Builds hosts the way an application joins IPC, with a fresh application id per test, and the
 * recording handler and host lifetime that the tests watch.
 */
using System.Threading.Channels;
using Ixvidor.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Ipc.Tests;

internal static class TestHost
{
    public static string NewId() => $"ixvidor-ipc-test-{Guid.NewGuid():N}";

    public static HostApplicationBuilder Create(
        string applicationId,
        IActivationHandler? handler = null,
        bool enabled = true,
        IHostLifetime? lifetime = null)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton(new ApplicationPaths(applicationId));
        if (handler is not null)
        {
            builder.Services.AddSingleton(handler);
        }

        if (lifetime is not null)
        {
            builder.Services.AddSingleton(lifetime);
        }

        var module = new IpcModule();
        module.ConfigureModule(new ModuleBuilder(builder));
        module.ConfigureServices(new ModuleContext(builder));
        if (enabled)
        {
            builder.ConfigureIpc(options => options.Enabled = true);
        }

        return builder;
    }
}

/// <summary>
/// Records each request after running <see cref="OnRequest"/>, which may throw.
/// </summary>
internal sealed class RecordingHandler : IActivationHandler
{
    private readonly Channel<ActivationRequest> requests = Channel.CreateUnbounded<ActivationRequest>();

    public Action<CancellationToken>? OnRequest { get; set; }

    public CancellationToken Token { get; private set; }

    public bool IsEmpty => this.requests.Reader.Count == 0;

    public async Task HandleAsync(ActivationRequest request, CancellationToken cancellationToken)
    {
        this.Token = cancellationToken;
        try
        {
            this.OnRequest?.Invoke(cancellationToken);
        }
        finally
        {
            await this.requests.Writer.WriteAsync(request);
        }
    }

    public Task<ActivationRequest> NextAsync()
        => this.requests.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
}

/// <summary>
/// Stands for the host's own lifetime: records whether IPC had stopped when it was stopped.
/// </summary>
internal sealed class RecordingLifetime(Exception? stopError = null) : IHostLifetime
{
    public RecordingHandler? Handler { get; init; }

    public bool? IpcStoppedFirst { get; private set; }

    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken)
    {
        this.IpcStoppedFirst = this.Handler?.Token.IsCancellationRequested;
        return stopError is null ? Task.CompletedTask : Task.FromException(stopError);
    }
}
