using Microsoft.Extensions.DependencyInjection;
using ZenreNo.Agent;
#if WINDOWS
using System.Windows.Forms;
#endif

namespace EldeRia.Agent;

/// The start: pairs this PC while it has no token, then keeps the link until the user quits. A
/// PC that the portal removes is asked for a code again.
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
#if WINDOWS
        ApplicationConfiguration.Initialize();
#endif
        var store = new Store();
        string? error = null;
        while (true)
        {
            while (store.Token is null)
            {
                if (AskCode(error) is not { } code) return;
                // An unreachable hub, a timeout or a malformed answer is shown like a refusal. The
                // waits run off this thread: on Windows the dialog leaves its UI context on it.
                try { error = Task.Run(() => Pairing.Redeem(code, store)).GetAwaiter().GetResult(); }
                catch (Exception e) { error = e.Message; }
            }
            var status = new LinkStatus();
            using var host = Build(args, store, status);
            var life = host.Services.GetRequiredService<IHostApplicationLifetime>();
            status.Changed += () => { if (status.Revoked) life.StopApplication(); };
            Show(status, host);
            Task.Run(() => host.StopAsync()).GetAwaiter().GetResult();
            if (!status.Revoked) return;
            error = status.Text;
        }
    }

    /// The agent as one host: the monitors sample for the link, and the log goes to its file.
    internal static IHost Build(string[] args, Store store, LinkStatus status)
    {
        var builder = Host.CreateApplicationBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services
            .AddSingleton<ILoggerProvider, FileLogProvider>()
            .AddSingleton(store)
            .AddSingleton(status)
            .AddSingleton<AudioControl>()
            .AddSingleton<SystemMonitor>().AddHostedService(s => s.GetRequiredService<SystemMonitor>())
            .AddSingleton<MediaMonitor>().AddHostedService(s => s.GetRequiredService<MediaMonitor>())
            .AddHostedService<Link>();
        return builder.Build();
    }

#if WINDOWS
    private static string? AskCode(string? error) => Pairing.AskCode(error);

    /// Starts the host under a tray icon whose tooltip follows the status; returns once it stops.
    private static void Show(LinkStatus status, IHost host)
    {
        var life = host.Services.GetRequiredService<IHostApplicationLifetime>();
        using var ui = new WindowsFormsSynchronizationContext();
        using var menu = new ContextMenuStrip();
        menu.Items.Add("Open portal.example", null, (_, _) => Pairing.OpenSite());
        menu.Items.Add("Quit", null, (_, _) => life.StopApplication());
        using var tray = new NotifyIcon { Icon = SystemIcons.Application, Text = status.Text, ContextMenuStrip = menu, Visible = true };
        // Status changes arrive on the link's threads; the tooltip is set on the UI thread.
        status.Changed += () => ui.Post(_ => tray.Text = status.Text, null);
        life.ApplicationStopping.Register(() => ui.Post(_ => Application.ExitThread(), null));
        Task.Run(() => host.StartAsync()).GetAwaiter().GetResult();
        Application.Run();
    }
#else
    private static string? AskCode(string? error)
    {
        if (error is not null) Console.WriteLine(error);
        Console.Write("On portal.example open Devices → \"Get a PC code\" and type the code here: ");
        return Console.ReadLine()?.Trim() is { Length: > 0 } code ? code.ToUpperInvariant() : null;
    }

    /// Starts the host and prints each new status line; returns once it stops (Ctrl+C quits).
    private static void Show(LinkStatus status, IHost host)
    {
        status.Changed += () => Console.WriteLine(status.Text);
        host.Start();
        host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.WaitHandle.WaitOne();
    }
#endif
}
