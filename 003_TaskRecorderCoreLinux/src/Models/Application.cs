using Tmds.DBus.Protocol;

namespace TaskRecorder.Core.Linux.Models;

/// <summary>
/// Proxy for the AT-SPI Application interface of an application's root object.
/// </summary>
internal class Application(AccessibilityBusConnection service, ObjectPath path) : AccessibilityBaseObject(service, path)
{
    public new const string Interface = "org.a11y.atspi.Application";

    public Task<string> GetToolkitNameAsync() => Connection.CallMethodAsync(
        CreateGetPropertyMessage(Interface, "ToolkitName"), (Message m, object? s) => ReadMessage_v_s(m, (BusObject)s!), this);

    public Task<string> GetVersionAsync() => Connection.CallMethodAsync(
        CreateGetPropertyMessage(Interface, "Version"), (Message m, object? s) => ReadMessage_v_s(m, (BusObject)s!), this);
}
