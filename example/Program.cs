/*
 * Plays the application's part: builds a Generic Host, registers ApplicationPaths and an
 * IActivationHandler that prints each request, adds IpcModule, enables IPC and runs. A later
 * launch forwards its activation to the running instance and exits.
 */
using Ixvidor.Core;
using Ixvidor.Ipc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = Host.CreateApplicationBuilder();
builder.Services.AddSingleton(new ApplicationPaths("Ixvidor.Ipc.Example"));
builder.Services.AddSingleton<IActivationHandler, PrintingHandler>();
var module = new IpcModule();
module.ConfigureModule(new ModuleBuilder(builder));
module.ConfigureServices(new ModuleContext(builder));
builder.ConfigureIpc(options => options.Enabled = true);

try
{
    await builder.Build().RunAsync();
}
catch (IpcSecondaryInstanceException)
{
    Console.WriteLine("Activation went to the running instance.");
}

/// <summary>
/// Prints each activation request on one line.
/// </summary>
internal sealed class PrintingHandler : IActivationHandler
{
    /// <inheritdoc />
    public Task HandleAsync(ActivationRequest request, CancellationToken cancellationToken)
    {
        Console.WriteLine(
            $"Activation: kind={request.Kind} files=[{string.Join(", ", request.FilePaths)}] " +
            $"uri={request.Uri} arguments=[{string.Join(", ", request.Arguments)}]");
        return Task.CompletedTask;
    }
}
