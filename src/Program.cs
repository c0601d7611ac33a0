using System.Net;
using Microsoft.Extensions.Logging;

namespace HerdHelper;

internal static class Program
{
    /// <summary>
    /// Serves one GoInstaller on the prefix given as the first argument until the process is stopped.
    /// </summary>
    private static async Task Main(string[] args)
    {
        using ILoggerFactory loggers = LoggerFactory.Create(builder => builder.AddConsole());
        ILogger logger = loggers.CreateLogger("HerdHelper");
        var installer = new GoInstaller(logger);
        string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8710/";

        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        logger.LogInformation("Listening on {Prefix}", prefix);
        while (true)
        {
            HttpListenerContext context = await listener.GetContextAsync();
            // Not awaited, so a request is never held up by the one before it; two POSTs that arrive
            // together meet in GoInstaller's lock.
            _ = Task.Run(() => installer.HandleAsync(context.Request, context.Response));
        }
    }
}
