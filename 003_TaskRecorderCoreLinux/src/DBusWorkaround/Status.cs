/*
 * Proxy for the org.a11y.Status interface on D-Bus, which carries the IsEnabled and
 * ScreenReaderEnabled flags. Setters build a standard org.freedesktop.DBus.Properties Set call by
 * hand. Getters, GetAll and change watching reuse message builders from BusObject and decode
 * replies with the static readers here. ReadProperties is shared between the GetAll reply and the
 * PropertiesChanged signal; only the two known property names are kept and any other property is
 * skipped.
 */
using System;
using System.Runtime.InteropServices;
using Tmds.DBus.Protocol;

namespace TaskRecorder.Core.Linux.DBusWorkaround
{
  /// <summary>
  /// Flags missing from a reply or signal keep their default of false.
  /// </summary>
  internal record StatusProperties
  {
    public bool IsEnabled { get; set; }
    public bool ScreenReaderEnabled { get; set; }
  }

  internal class Status : BusObject
  {
    private const string Interface = "org.a11y.Status";
    public Status(SessionDbus service, ObjectPath path)
        : base(service, path)
    { }

    public System.Threading.Tasks.Task SetIsEnabledAsync(bool value)
    {
      // Builds a Set call with signature ssv: the interface name, the property name, and a variant
      // whose inner signature b marks a boolean.
      MessageBuffer SetPropertyMessageBuilder(ref StatusSetIsEnabledArguments args)
      {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(destination: Service.Destination, path: Path,
            @interface: "org.freedesktop.DBus.Properties", member: "Set", signature: "ssv");
        writer.WriteString(Interface);
        writer.WriteString("IsEnabled");
        writer.WriteSignature("b");
        writer.WriteBool(args.value);
        return writer.CreateMessage();
      }

      // The arguments struct is passed by ref into the local builder, which reads only its value
      // field.
      var arguments = new StatusSetIsEnabledArguments
      {
        _propertySetter = this,
        value = value
      };
      return Connection.CallMethodAsync(SetPropertyMessageBuilder(ref arguments));
    }

    public System.Threading.Tasks.Task SetScreenReaderEnabledAsync(bool value)
    {
      MessageBuffer SetPropertyMessageBuilder(ref StatusSetScreenReaderEnabledArguments args)
      {
        var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(destination: Service.Destination, path: Path,
            @interface: "org.freedesktop.DBus.Properties", member: "Set", signature: "ssv");
        writer.WriteString(Interface);
        writer.WriteString("ScreenReaderEnabled");
        writer.WriteSignature("b");
        writer.WriteBool(args.value);
        return writer.CreateMessage();
      }

      var arguments = new StatusSetScreenReaderEnabledArguments
      {
        _propertySetter = this,
        value = value
      };
      return Connection.CallMethodAsync(SetPropertyMessageBuilder(ref arguments));
    }

    /// <summary>
    /// Get replies with a variant holding a boolean, which ReadMessage_v_b unpacks. The proxy
    /// itself is passed as the state argument and handed on to that reader.
    /// </summary>
    public System.Threading.Tasks.Task<bool> GetIsEnabledAsync()
        => Connection.CallMethodAsync(CreateGetPropertyMessage(Interface, "IsEnabled"),
        (Message m, object? s) => ReadMessage_v_b(m, (BusObject)s!), this);

    public System.Threading.Tasks.Task<bool> GetScreenReaderEnabledAsync()
        => Connection.CallMethodAsync(CreateGetPropertyMessage(Interface, "ScreenReaderEnabled"),
        (Message m, object? s) => ReadMessage_v_b(m, (BusObject)s!), this);

    public System.Threading.Tasks.Task<StatusProperties> GetPropertiesAsync()
        => Connection.CallMethodAsync(CreateGetAllPropertiesMessage(Interface),
        (Message m, object? s) => ReadMessage(m, (BusObject)s!), this);

    public System.Threading.Tasks.ValueTask<IDisposable> WatchPropertiesChangedAsync(
        Action<Exception?, PropertyChanges<StatusProperties>> handler,
        bool emitOnCapturedContext = true,
        ObserverFlags flags = ObserverFlags.None)
        => WatchPropertiesChangedAsync(Interface, (Message m, object? s) => ReadMessage_(m, (BusObject)s!), handler, emitOnCapturedContext, flags);

    internal static StatusProperties ReadMessage(Message message, BusObject _)
    {
      var reader = message.GetBodyReader();
      return ReadProperties(ref reader);
    }

    /// <summary>
    /// Decodes a PropertiesChanged signal body in order: the interface name (read but not checked),
    /// then the changed-property dictionary, then the list of invalidated names.
    /// </summary>
    internal static PropertyChanges<StatusProperties> ReadMessage_(Message message, BusObject _)
    {
      var reader = message.GetBodyReader();
      var @interface = reader.ReadString();
      var changed_list = new System.Collections.Generic.List<string>();
      // ReadProperties fills changed_list as a side effect. It runs before ToArray because
      // arguments are evaluated left to right.
      return new PropertyChanges<StatusProperties>(ReadProperties(ref reader, changed_list), changed_list.ToArray(), ReadProperty_ao(ref reader));
    }

    private static StatusProperties ReadProperties(ref Reader reader, System.Collections.Generic.List<string>? changedList = null)
    {
      var props = new StatusProperties();

      // Dictionary entries are read as structs because D-Bus aligns them the same way. Each entry
      // is a name followed by a variant.
      var endPos = reader.ReadArrayStart(DBusType.Struct);
      while (reader.HasNext(endPos))
      {
        var propertyName = reader.ReadString();
        switch (propertyName)
        {
          case "IsEnabled":
            reader.ReadSignature("b");
            props.IsEnabled = reader.ReadBool();
            changedList?.Add("IsEnabled");
            break;
          case "ScreenReaderEnabled":
            reader.ReadSignature("b");
            props.ScreenReaderEnabled = reader.ReadBool();
            changedList?.Add("ScreenReaderEnabled");
            break;
          default:
            // Consumes the variant of an unknown property so the reader is positioned at the next
            // entry.
            reader.ReadVariantValue();
            break;
        }
      }

      return props;
    }

    /// <summary>
    /// Reads the invalidated-property names and keeps only the two known ones. When none match, an
    /// empty array is returned.
    /// </summary>
    internal static string[] ReadProperty_ao(ref Reader reader)
    {
      System.Collections.Generic.List<string>? list = null;
      var endPos = reader.ReadArrayStart(DBusType.String);
      while (reader.HasNext(endPos))
      {
        list ??= new System.Collections.Generic.List<string>();
        var v = reader.ReadString();
        switch (v)
        {
          case "IsEnabled":
            list.Add("IsEnabled");
            break;
          case "ScreenReaderEnabled":
            list.Add("ScreenReaderEnabled");
            break;
        }
      }
      return list?.ToArray() ?? Array.Empty<string>();
    }

    /// <summary>
    /// Carries the value into the Set message builder for IsEnabled.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct StatusSetIsEnabledArguments
    {
      public Status _propertySetter;
      public bool value;
    }
    [StructLayout(LayoutKind.Auto)]
    private struct StatusSetScreenReaderEnabledArguments
    {
      public Status _propertySetter;
      public bool value;
    }
  }
}
