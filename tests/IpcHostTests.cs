/*
 * IPC through hosts built as an application builds them, and the host-side rules it rests on:
 * one handler at most, a throwing handler, and how stop errors are reported.
 */
using Ixvidor.Ipc.Internal;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Testing;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Ixvidor.Ipc.Tests;

public sealed class IpcHostTests
{
    /// <summary>
    /// Tells whether the identity's lock is free by trying to take it with a fresh IpcLease and
    /// disposing that lease at once, so a free lock is still free after the check.
    /// </summary>
    private static bool LeaseIsFree(string applicationId)
    {
        var lease = new IpcLease();
        var acquired = lease.TryAcquire(new IpcIdentity(applicationId).LockPath);
        lease.DisposeAsync().AsTask().Wait();
        return acquired;
    }

    [Fact]
    public void Module_RegistersOneHostedServiceAndWrapsTheHostLifetime()
    {
        using var host = TestHost.Create(TestHost.NewId()).Build();

        var ipc = host.Services.GetRequiredService<IpcHostedService>();
        // Exactly one hosted IpcHostedService must exist, and it must be the very instance
        // resolved directly.
        Assert.Same(ipc, Assert.Single(host.Services.GetServices<IHostedService>().OfType<IpcHostedService>()));
        // The resolved IHostLifetime is the IPC wrapper, not the host's default lifetime.
        Assert.IsType<IpcHostLifetime>(host.Services.GetRequiredService<IHostLifetime>());
    }

    [Theory]
    [InlineData(false, "from-settings")]
    [InlineData(true, "from-code")]
    public void Options_ComeFromTheIpcSectionAndConfigureIpcWins(bool inCode, string applicationId)
    {
        // With enabled false, TestHost skips ConfigureIpc, so Enabled can become true only through
        // the Ipc section added below.
        var builder = TestHost.Create(TestHost.NewId(), enabled: false);
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Ipc:Enabled"] = "true",
            ["Ipc:ApplicationId"] = "from-settings",
        });
        // In the true row the code-side ApplicationId wins over the section's, while the section's
        // Enabled still applies because the delegate sets only ApplicationId.
        if (inCode)
        {
            builder.ConfigureIpc(options => options.ApplicationId = "from-code");
        }

        using var host = builder.Build();

        var options = host.Services.GetRequiredService<IOptions<IpcOptions>>().Value;
        Assert.True(options.Enabled);
        Assert.Equal(applicationId, options.ApplicationId);
    }

    [Fact]
    public async Task FirstLaunch_TakesTheLeaseOfThePathsIdAndHandlesItsOwnLaunch()
    {
        var id = TestHost.NewId();
        var handler = new RecordingHandler();
        var builder = TestHost.Create(id, handler);
        // A whitespace-only ApplicationId is set, yet the lease checked below belongs to the
        // ApplicationPaths id.
        builder.ConfigureIpc(options => options.ApplicationId = " ");
        using var host = builder.Build();

        await host.StartAsync();

        // The primary hands its own launch to the handler, carrying the same arguments that
        // FromCurrentProcess yields for this process.
        var request = await handler.NextAsync();
        Assert.Equal(ActivationRequest.FromCurrentProcess().Arguments, request.Arguments);
        // While the host runs, the probe cannot take the lease.
        Assert.False(LeaseIsFree(id));
        await host.StopAsync();
    }

    [Fact]
    public async Task FirstLaunch_WithTwoHandlersFailsToStart()
    {
        var builder = TestHost.Create(TestHost.NewId(), new RecordingHandler());
        // A second IActivationHandler registration makes StartAsync throw
        // InvalidOperationException.
        builder.Services.AddSingleton<IActivationHandler>(new RecordingHandler());
        using var host = builder.Build();

        await Assert.ThrowsAsync<InvalidOperationException>(() => host.StartAsync());
    }

    [Fact]
    public async Task LaterLaunch_ForwardsStopsItsHostAndAThrowingHandlerDoesNotStopTheNext()
    {
        var id = TestHost.NewId();
        var failures = 0;
        // The first call, the primary's own launch, throws: failures goes from 0 to 1.
        // RecordingHandler still records it in its finally block, and every later call passes.
        var handler = new RecordingHandler { OnRequest = _ => { if (failures++ == 0) throw new InvalidOperationException(); } };
        var builder = TestHost.Create(id, handler);
        builder.Logging.AddFakeLogging();
        using var primary = builder.Build();
        await primary.StartAsync();
        await handler.NextAsync();
        using var secondary = TestHost.Create(id).Build();

        // A second host with the same id forwards its launch, and its StartAsync fails with
        // IpcSecondaryInstanceException.
        await Assert.ThrowsAsync<IpcSecondaryInstanceException>(() => secondary.StartAsync());

        // Before that throw, the secondary has already begun stopping, so ApplicationStopping is
        // cancelled.
        Assert.True(secondary.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
        var forwarded = await handler.NextAsync();
        Assert.Equal(ActivationRequest.FromCurrentProcess().Arguments, forwarded.Arguments);
        // The first call's exception is logged as an Error by the primary and does not end IPC,
        // which is why the forwarded request still arrives.
        Assert.Contains(primary.Services.GetFakeLogCollector().GetSnapshot(),
            record => record.Level == LogLevel.Error && record.Exception is InvalidOperationException);
        await primary.StopAsync();
    }

    [Fact]
    public async Task LaterLaunch_WithNobodyListeningFailsAsUnavailable()
    {
        var id = TestHost.NewId();
        var lease = new IpcLease();
        // Holding the lease here with nobody listening sends the host down the later-launch path
        // with no endpoint to reach.
        Assert.True(lease.TryAcquire(new IpcIdentity(id).LockPath));
        using var host = TestHost.Create(id).Build();

        // The failed or timed-out connect is wrapped in IpcUnavailableException, and the cause is
        // kept as InnerException.
        var error = await Assert.ThrowsAsync<IpcUnavailableException>(() => host.StartAsync());

        Assert.NotNull(error.InnerException);
        await lease.DisposeAsync();
    }

    [Fact]
    public async Task Shutdown_StopsIpcBeforeTheHostLifetimeAndDisposalReleasesTheLease()
    {
        var id = TestHost.NewId();
        var handler = new RecordingHandler();
        var lifetime = new RecordingLifetime { Handler = handler };
        // There is no using here, because the host is disposed by hand below so that the lease can
        // be checked between StopAsync and Dispose.
        var host = TestHost.Create(id, handler, lifetime: lifetime).Build();
        await host.StartAsync();
        await handler.NextAsync();

        await host.StopAsync();
        Assert.True(lifetime.IpcStoppedFirst);
        // Stopping alone leaves the lease held; only the Dispose below releases it.
        Assert.False(LeaseIsFree(id));
        host.Dispose();

        Assert.True(LeaseIsFree(id));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Shutdown_ReportsIpcStopErrorAloneOrTogetherWithTheLifetimes(bool lifetimeFails)
    {
        var lifetimeError = lifetimeFails ? new TimeoutException() : null;
        // The callback throws once the handler's token is cancelled, so stopping IPC fails.
        var handler = new RecordingHandler { OnRequest = token => token.Register(() => throw new ApplicationException()) };
        var lifetime = new RecordingLifetime(lifetimeError) { Handler = handler };
        var host = TestHost.Create(TestHost.NewId(), handler, lifetime: lifetime).Build();
        await host.StartAsync();
        await handler.NextAsync();
        // This is the IPC wrapper; stopping it stops IPC first and then RecordingLifetime.
        var ipcLifetime = host.Services.GetRequiredService<IHostLifetime>();

        var error = await Record.ExceptionAsync(() => ipcLifetime.StopAsync(default));

        // Stopping IPC again yields the stored stop error, so it can be compared by reference with
        // what the wrapper reported.
        var ipcError = await Record.ExceptionAsync(() => host.Services.GetRequiredService<IpcHostedService>().StopAsync(default));
        Assert.NotNull(ipcError);
        Assert.True(lifetime.IpcStoppedFirst);
        // Without a lifetime error the wrapper rethrows the IPC error alone; with one, both come
        // in one AggregateException, IPC's error first and the TimeoutException second.
        if (lifetimeError is null)
        {
            Assert.Same(ipcError, error);
        }
        else
        {
            Assert.Equal([ipcError, lifetimeError], Assert.IsType<AggregateException>(error).InnerExceptions);
        }
    }

    [Fact]
    public async Task Disabled_TakesNoLeaseAndListensNowhere()
    {
        var id = TestHost.NewId();
        var handler = new RecordingHandler();
        // Disabled, the host still starts and stops, but it takes no lease, creates no socket file
        // at the pipe name and never calls the handler, not even for its own launch.
        using var host = TestHost.Create(id, handler, enabled: false).Build();

        await host.StartAsync();

        Assert.True(LeaseIsFree(id));
        Assert.False(File.Exists(new IpcIdentity(id).PipeName));
        Assert.True(handler.IsEmpty);
        await host.StopAsync();
    }
}
