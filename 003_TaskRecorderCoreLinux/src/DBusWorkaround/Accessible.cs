/*
 * Client-side proxy for one AT-SPI Accessible object on the accessibility bus, built directly on
 * Tmds.DBus.Protocol message writers and readers. Each async method writes a method call or
 * property request addressed to Service.Destination and Path. It hands that request to
 * Connection.CallMethodAsync together with a reply decoder, and passes the object itself as the
 * decoder's state. Child, parent and children results come back as (service, path) pairs that
 * identify other accessibles, not as proxy objects.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Tmds.DBus.Protocol;

namespace TaskRecorder.Core.Linux.DBusWorkaround;

internal class Accessible : AccessibilityBaseObject, IAccessible
{
    /// <summary>
    /// Hides the base class's Interface constant, so every Interface used inside this class,
    /// including the GetAll and property requests, names the Accessible interface.
    /// </summary>
    public new const string Interface = "org.a11y.atspi.Accessible";

    public Accessible(AccessibilityBusConnection service, ObjectPath path)
        : base(service, path)
    { }

    public Task<DBusProperties> GetPropertiesAsync()
    {
        // The decoder gets the object through the state argument instead of capturing it in a
        // closure.
        return Connection.CallMethodAsync(CreateGetAllPropertiesMessage(Interface), (Message m, object? s) => ReadMessage_a_sv(m, (BusObject)s!), this);
    }

    /// <summary>
    /// Decodes an a{sv} dictionary in which each entry is a name followed by a variant. Only
    /// Features and Interfaces are stored, each after reading the expected string-array signature.
    /// Any other entry's variant is read and discarded, so the reader stays positioned on the next
    /// entry. When changedList is given, the name of each stored property is appended to it.
    /// </summary>
    private static DBusProperties ReadProperties(ref Reader reader, List<string>? changedList = null)
    {
        DBusProperties properties = new DBusProperties();
        // Dictionary entries use struct alignment, hence DBusType.Struct; headersEnd marks where
        // the array's bytes stop.
        var headersEnd = reader.ReadArrayStart(DBusType.Struct);
        while (reader.HasNext(headersEnd))
        {
            var property = reader.ReadString();
            switch (property)
            {
                case "Features":
                    reader.ReadSignature("as"u8);
                    properties.Features = reader.ReadArrayOfString();
                    changedList?.Add("Features");
                    break;
                case "Interfaces":
                    reader.ReadSignature("as"u8);
                    properties.Interfaces = reader.ReadArrayOfString();
                    changedList?.Add("Interfaces");
                    break;
                default:
                    reader.ReadVariantValue();
                    // the platform has extended this interface
                    break;
            }
        }

        return properties;
    }

    public Task<(string service, ObjectPath path)> GetChildAtIndexAsync(int index)
    {
        // CreateMessage runs as an argument, so the message is fully written before
        // CallMethodAsync sends it.
        return Connection.CallMethodAsync(CreateMessage(), (Message m, object? s) => ReadMessage_rsoz(m, (AccessibilityBaseObject)s!), this);
        MessageBuffer CreateMessage()
        {
            var writer = Connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: Service.Destination,
                path: Path,
                @interface: Interface,
                signature: "i",
                member: "GetChildAtIndex");
            // Matches the "i" signature in the header: one 32-bit index and nothing else.
            writer.WriteInt32(index);
            return writer.CreateMessage();
        }
    }

    public Task<(string service, ObjectPath Reference)[]> GetChildrenAsync()
    {
        return Connection.CallMethodAsync(CreateMessage(), (Message m, object? s) => ReadMessage_arsoz(m, (AccessibilityBaseObject)s!), this);
        MessageBuffer CreateMessage()
        {
            var writer = Connection.GetMessageWriter();
            // The call takes no arguments, so the signature is left at default and no body is
            // written.
            writer.WriteMethodCallHeader(
                destination: Service.Destination,
                path: Path,
                @interface: Interface,
                signature: default,
                member: "GetChildren");
            return writer.CreateMessage();
        }
    }

    public Task<int> GetIndexInParentAsync()
    {
        return Connection.CallMethodAsync(CreateMessage(), (Message m, object? s) => ReadMessage_i(m, (AccessibilityBaseObject)s!), this);
        MessageBuffer CreateMessage()
        {
            var writer = Connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: Service.Destination,
                path: Path,
                @interface: Interface,
                signature: default,
                member: "GetIndexInParent");
            return writer.CreateMessage();
        }
    }

    public Task<string> GetRoleNameAsync()
    {
        return Connection.CallMethodAsync(CreateMessage(), (Message m, object? s) => ReadMessage_s(m, (AccessibilityBaseObject)s!), this);
        MessageBuffer CreateMessage()
        {
            var writer = Connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: Service.Destination,
                path: Path,
                @interface: Interface,
                signature: default,
                member: "GetRoleName");
            return writer.CreateMessage();
        }
    }

    public Task<string[]> GetInterfacesAsync()
    {
        return Connection.CallMethodAsync(CreateMessage(), (Message m, object? s) => ReadMessage_as(m, (AccessibilityBaseObject)s!), this);
        MessageBuffer CreateMessage()
        {
            var writer = Connection.GetMessageWriter();
            writer.WriteMethodCallHeader(
                destination: Service.Destination,
                path: Path,
                @interface: Interface,
                signature: default,
                member: "GetInterfaces");
            return writer.CreateMessage();
        }
    }

    public Task<string> GetNameAsync()
    {
        // Name, Parent and AccessibleId are properties of the interface rather than methods, so
        // they go through a property request, and the matching ReadMessage_v_ reader unwraps the
        // variant in the reply.
        var message = CreateGetPropertyMessage(Interface, "Name");
        return Connection.CallMethodAsync<string>(message, (Message m, object? s) => ReadMessage_v_s(m, (AccessibilityBaseObject)s!), this);
    }

    public Task<(string service, ObjectPath path)> GetParentAsync()
    {
        var message = CreateGetPropertyMessage(Interface, "Parent");
        return Connection.CallMethodAsync(message, (Message m, object? s) => ReadMessage_v_rsoz(m, (AccessibilityBaseObject)s!), this);
    }

    public Task<string> GetAccessibleIdAsync()
    {
        var message = CreateGetPropertyMessage(Interface, "AccessibleId");
        return Connection.CallMethodAsync<string>(message, (Message m, object? s) => ReadMessage_v_s(m, (AccessibilityBaseObject)s!), this);
    }

    /// <summary>
    /// Reads the whole reply body as the property dictionary; no list of changed names is collected
    /// on this path.
    /// </summary>
    internal static DBusProperties ReadMessage_a_sv(Message message, BusObject _)
    {
        var reader = message.GetBodyReader();
        return ReadProperties(ref reader);
    }
}
