using Tmds.DBus.Protocol;

namespace TaskRecorder.Core.Linux.DBusWorkaround;

/// <summary>
/// The session bus service that hands out the accessibility bus (org.a11y.Bus).
/// </summary>
internal class SessionDbus(Connection connection, string destination = "org.a11y.Bus") : DBusService(connection, destination);

/// <summary>
/// One service on the accessibility bus.
/// </summary>
internal class AccessibilityBusConnection(Connection connection, string destination) : DBusService(connection, destination)
{
    public IAccessible CreateAccessible(ObjectPath path) => new Accessible(this, path);
}

internal class Freedesktop(DBusService service, ObjectPath path) : BusObject(service, path);
internal class Monitoring(DBusService service, ObjectPath path) : BusObject(service, path);
internal class Stats(DBusService service, ObjectPath path) : BusObject(service, path);

internal record DBusProperties
{
    public string[] Features { get; set; } = [];
    public string[] Interfaces { get; set; } = [];
}

internal record PropertyChanges<TProperties>(TProperties Properties, string[] Changed, string[] Invalidated);

internal interface IAccessible
{
    AccessibilityBusConnection Service { get; }
    ObjectPath Path { get; }
    Task<string> GetNameAsync();
    Task<string> GetRoleNameAsync();
    Task<string> GetAccessibleIdAsync();
    Task<int> GetIndexInParentAsync();
    Task<(string service, ObjectPath path)> GetParentAsync();
    Task<(string service, ObjectPath Reference)[]> GetChildrenAsync();
}

/// <summary>
/// A proxy for one object path of one service. Two proxies of the same kind for the same service
/// and path are equal.
/// </summary>
internal class BusObject(DBusService service, ObjectPath path)
{
    public const string Interface = "org.freedesktop.DBus.Properties";

    public DBusService Service { get; } = service;
    public ObjectPath Path { get; } = path;
    protected Connection Connection => Service.Connection;

    public override bool Equals(object? obj) => obj is BusObject other && other.GetType() == GetType() &&
                                                other.Service.Destination == Service.Destination && other.Path.ToString() == Path.ToString();

    public override int GetHashCode() => HashCode.Combine(Service.Destination, Path.ToString());

    /// <summary>
    /// A method call; args are written as strings, ints or uints, as signature says.
    /// </summary>
    protected MessageBuffer CreateMessage(string @interface, string member, string? signature = null, params object[] args)
    {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(destination: Service.Destination, path: Path, @interface: @interface,
            signature: signature, member: member);
        foreach (var arg in args)
        {
            switch (arg)
            {
                case string s: writer.WriteString(s); break;
                case int i: writer.WriteInt32(i); break;
                case uint u: writer.WriteUInt32(u); break;
            }
        }
        return writer.CreateMessage();
    }

    protected MessageBuffer CreateGetPropertyMessage(string @interface, string property) =>
        CreateMessage(Interface, "Get", "ss", @interface, property);

    protected MessageBuffer CreateGetAllPropertiesMessage(string @interface) =>
        CreateMessage(Interface, "GetAll", "s", @interface);

    protected ValueTask<IDisposable> WatchPropertiesChangedAsync<TProperties>(string @interface,
        MessageValueReader<PropertyChanges<TProperties>> reader, Action<Exception?, PropertyChanges<TProperties>> handler,
        bool emitOnCapturedContext, ObserverFlags flags)
    {
        var rule = new MatchRule
        {
            Type = MessageType.Signal, Sender = Service.Destination, Path = Path,
            Interface = Interface, Member = "PropertiesChanged", Arg0 = @interface
        };
        return Connection.AddMatchAsync(rule, reader,
            (ex, changes, _, h) => ((Action<Exception?, PropertyChanges<TProperties>>)h!).Invoke(ex, changes),
            this, handler, emitOnCapturedContext, flags);
    }

    protected static (string, ObjectPath) ReadReference(ref Reader reader)
    {
        reader.AlignStruct();
        return (reader.ReadString(), reader.ReadObjectPath());
    }

    internal static bool ReadMessage_v_b(Message message, BusObject _)
    {
        var reader = message.GetBodyReader();
        reader.ReadSignature("b");
        return reader.ReadBool();
    }

    internal static string ReadMessage_v_s(Message message, BusObject _)
    {
        var reader = message.GetBodyReader();
        reader.ReadSignature("s");
        return reader.ReadString();
    }

    internal static (string, ObjectPath) ReadMessage_v_rsoz(Message message, BusObject _)
    {
        var reader = message.GetBodyReader();
        reader.ReadSignature("(so)");
        return ReadReference(ref reader);
    }

    internal static (string, ObjectPath) ReadMessage_rsoz(Message message, BusObject _)
    {
        var reader = message.GetBodyReader();
        return ReadReference(ref reader);
    }

    internal static (string, ObjectPath)[] ReadMessage_arsoz(Message message, BusObject _)
    {
        var reader = message.GetBodyReader();
        var list = new List<(string, ObjectPath)>();
        var end = reader.ReadArrayStart(DBusType.Struct);
        while (reader.HasNext(end))
            list.Add(ReadReference(ref reader));
        return list.ToArray();
    }

    internal static int ReadMessage_i(Message message, BusObject _) => message.GetBodyReader().ReadInt32();

    internal static string ReadMessage_s(Message message, BusObject _) => message.GetBodyReader().ReadString();

    internal static string[] ReadMessage_as(Message message, BusObject _) => message.GetBodyReader().ReadArrayOfString();
}

/// <summary>
/// A proxy for an object on the accessibility bus.
/// </summary>
internal class AccessibilityBaseObject(AccessibilityBusConnection service, ObjectPath path) : BusObject(service, path)
{
    public new AccessibilityBusConnection Service { get; } = service;
}

/// <summary>
/// AT-SPI calls the navigator's Accessible proxy lacks: states, on-screen extents and hit tests.
/// </summary>
internal class Component(AccessibilityBusConnection service, ObjectPath path) : AccessibilityBaseObject(service, path)
{
    public new const string Interface = "org.a11y.atspi.Component";

    public Task<uint[]> GetStateAsync() => Connection.CallMethodAsync(CreateMessage(Accessible.Interface, "GetState"),
        (Message m, object? _) => m.GetBodyReader().ReadArrayOfUInt32(), this);

    /// <summary>
    /// Extents in screen coordinates.
    /// </summary>
    public Task<System.Drawing.Rectangle> GetExtentsAsync() => Connection.CallMethodAsync(CreateMessage(Interface, "GetExtents", "u", 0u),
        (Message m, object? _) =>
        {
            var reader = m.GetBodyReader();
            reader.AlignStruct();
            return new System.Drawing.Rectangle(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        }, this);

    public Task<(string, ObjectPath)> GetAccessibleAtPointAsync(int x, int y) => Connection.CallMethodAsync(
        CreateMessage(Interface, "GetAccessibleAtPoint", "iiu", x, y, 0u), (Message m, object? s) => ReadMessage_rsoz(m, (BusObject)s!), this);
}

/// <summary>
/// The bus daemon of a connection and the session's a11y bus locator.
/// </summary>
internal class BusDaemon(DBusService service, ObjectPath path) : BusObject(service, path)
{
    public Task<uint> GetConnectionUnixProcessIdAsync(string busName) => Connection.CallMethodAsync(
        CreateMessage("org.freedesktop.DBus", "GetConnectionUnixProcessID", "s", busName),
        (Message m, object? _) => m.GetBodyReader().ReadUInt32(), this);

    public Task<string> GetA11yAddressAsync() => Connection.CallMethodAsync(CreateMessage("org.a11y.Bus", "GetAddress"),
        (Message m, object? s) => ReadMessage_s(m, (BusObject)s!), this);
}
