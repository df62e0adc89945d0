using System.ServiceProcess;
using Zalvivio.Remote.ServicePlatform;

namespace Zalvivio.Remote.Service;

/// <summary>
/// Runs ServiceRuntime as the Windows service ServiceNames.Name, or with --console in this console
/// until Ctrl+C (the pipe then admits the current user as agent).
/// </summary>
public static class Program
{
    public static async Task Main(string[] args)
    {
        if (!args.Contains("--console"))
        {
            ServiceBase.Run(new WindowsService());
            return;
        }
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        await new ServiceRuntime(ServiceNames.Root, ServiceNames.Pipe, true).Run(stop.Token);
    }

    private sealed class WindowsService : ServiceBase
    {
        private readonly CancellationTokenSource stop = new();
        private Task running = Task.CompletedTask;

        public WindowsService() { ServiceName = ServiceNames.Name; CanStop = true; }

        protected override void OnStart(string[] args)
        {
            // Built here so a missing or bad config.json fails the start instead of a silent task.
            var runtime = new ServiceRuntime(ServiceNames.Root, ServiceNames.Pipe, false);
            running = Task.Run(() => runtime.Run(stop.Token));
        }

        protected override void OnStop()
        {
            stop.Cancel();
            running.GetAwaiter().GetResult();
        }
    }
}
