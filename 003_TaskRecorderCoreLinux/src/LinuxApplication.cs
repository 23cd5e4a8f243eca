/*
 * Describes one accessible Linux application: its accessibility bus name and root object path,
 * process id, X11 window and detected UI toolkit. Instances come from CreateAsync, which queries
 * the application's toolkit name and version over D-Bus before calling the private constructor.
 */
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;
using TaskRecorder.Core.Linux.Models;
using TaskRecorder.Core.Linux.X11;
using TaskRecorder.Shared.Enums.Linux;

namespace TaskRecorder.Core.Linux
{
  [SupportedOSPlatform("linux")]
  public class LinuxApplication
  {
    private LinuxApplication(
        (string busName, ObjectPath path) appPath, uint pid,
        Window xWindow, Connection connection, ToolkitType toolkit)
    {
      Connection = connection;
      BusName = appPath.busName;
      RootPath = appPath.path;
      Pid = pid;
      XWindow = xWindow;
      Toolkit = toolkit;
      // The root accessible gets its own AccessibilityBusConnection bound to the application's bus
      // name, separate from the one CreateAsync used for the toolkit query.
      RootAccessible = new Accessible(new AccessibilityBusConnection(connection, BusName), RootPath);
    }


    internal Connection Connection { get; }
    internal string BusName { get; }
    internal ObjectPath RootPath { get; }
    internal uint Pid { get; }
    internal Window XWindow { get; }
    internal IAccessible RootAccessible { get; }
    internal ToolkitType Toolkit { get; }

    internal static async Task<LinuxApplication?> CreateAsync(
        (string busName, ObjectPath path) appPath,
        uint pid, Window xWindow, Connection connection)
    {
      // Without a process id or an X11 window, no application is created and null is returned.
      if (pid == 0 || xWindow == default)
      {
        return null;
      }
      var busConnection = new AccessibilityBusConnection(connection, appPath.busName);
      var appProxy = new Application(busConnection, appPath.path);
      string? toolkitName = await appProxy.GetToolkitNameAsync();
      string? versionStr = await appProxy.GetVersionAsync();

      // Version.Parse expects a dotted numeric string such as "3.24.41", which gives major version
      // 3. Any other string throws and creation fails.
      var toolkitType = ParseToolkit(toolkitName, Version.Parse(versionStr));

      return new LinuxApplication(appPath, pid, xWindow, connection, toolkitType);
    }

    private static ToolkitType ParseToolkit(string? toolkitName, Version version)
    {
      if (string.IsNullOrEmpty(toolkitName)) return ToolkitType.Unknown;

      var name = toolkitName.ToLowerInvariant();
      if (name.Contains("gtk"))
      {
        // Only GTK major versions 3 and 4 are recognised. A GTK toolkit reporting version 2.x
        // falls through to the Qt test and ends as Unknown.
        var gtkType = version.Major switch
        {
          4 => ToolkitType.Gtk4,
          3 => ToolkitType.Gtk3,
          _ => ToolkitType.Unknown
        };
        if (gtkType != ToolkitType.Unknown)
        {
          return gtkType;
        }
      }
      if (name.Contains("qt"))
      {
        return ToolkitType.Qt;
      }

      return ToolkitType.Unknown;
    }


    internal LinuxUIElement CreateUiElement(ObjectPath path)
    {
    return new LinuxUIElement(this, path);
    }
  }
}
