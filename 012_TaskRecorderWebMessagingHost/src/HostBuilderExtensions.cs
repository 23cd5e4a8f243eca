/*
 * Extension methods that run the built host either as a Windows service or systemd unit, or as a
 * console application.
 */
namespace TaskRecorder.WebMessagingHost;

/// <summary>
/// Helpers to add the application to the host builder.
/// </summary>
public static class HostBuilderExtensions
{
  public static Task RunAsServiceAsync(this IHostBuilder hostBuilder) => hostBuilder.UseWindowsService().UseSystemd().Build().RunAsync();

  public static Task RunAsConsoleAsync(this IHostBuilder hostBuilder) => hostBuilder.RunConsoleAsync();
}
