/*
 * Entry point that builds a generic host, chooses service or console mode, puts the WebSocket port
 * into configuration and registers the server, router, connection manager and logging as
 * singletons before running.
 */
using TaskRecorder.WebMessagingHost.Connections;
using TaskRecorder.WebMessagingHost.Route;
using TaskRecorder.WebMessagingHost.Services;

namespace TaskRecorder.WebMessagingHost;

/// <summary>
/// Main program class.
/// </summary>
public class Program
{
  private const string ConsoleArgKey = "--console";
  private const string SocketsPortKey = "--WebSocketPort=";

  /// <summary>
  /// Main starting method.
  /// </summary>
  /// <param name="args">CLI arguments.</param>
  public static async Task Main(string[] args)
  {
    // Service mode needs both a non-interactive session and no --console argument, so passing
    // --console always forces console mode.
    var isService = !Environment.UserInteractive && !args.Contains(ConsoleArgKey);

    var builder = Host.CreateDefaultBuilder();
    builder.ConfigureAppConfiguration((_, config) =>
    {
      // The argument "--WebSocketPort=30000" yields "30000"; without it the value is "24654",
      // which WebSocketServer reads back as WebHostConfig:Port.
      config.AddInMemoryCollection(new Dictionary<string, string>
      {
        { "WebHostConfig:Port", args.FirstOrDefault(arg => arg.StartsWith(SocketsPortKey))?.Substring(SocketsPortKey.Length) ?? 24654.ToString() },
      });
    });

    builder.ConfigureServices((e, services) =>
    {
      _ = services.AddHostedService<WebHostService>();
      _ = services.AddSingleton(_ => TimeProvider.System);
      _ = services.AddSingleton<IConnectionManager, ConnectionManager>();
      _ = services.AddSingleton<IRouter, Router>();
      _ = services.AddSingleton<IWebSocketServer, WebSocketServer>();

      _ = services.AddLogging(logBuilder =>
      {
        // Default providers are cleared so that NLog, configured from NLog.config, is the only log
        // output, starting at Debug level.
        _ = logBuilder.ClearProviders();
        _ = logBuilder.SetMinimumLevel(LogLevel.Debug);
        _ = logBuilder.AddNLog("NLog.config");
      });
    });

    if (isService)
    {
      await builder.RunAsServiceAsync();
    }
    else
    {
      await builder.RunAsConsoleAsync();
    }
  }
}
