/*
 * Holds a D-Bus connection together with a destination bus name, and hands that pair to the
 * Freedesktop, Monitoring and Stats proxies it creates for a given object path.
 */
using Tmds.DBus.Protocol;

namespace TaskRecorder.Core.Linux.DBusWorkaround
{
  internal class DBusService
  {
    public DBusService(Connection connection, string destination)
    {
      Connection = connection;
      Destination = destination;
    }

    public Connection Connection { get; }
    public string Destination { get; }

    public Freedesktop CreateDBus(ObjectPath path)
    {
    return new Freedesktop(this, path);
    }

    public Monitoring CreateMonitoring(ObjectPath path)
    {
    return new Monitoring(this, path);
    }

    public Stats CreateStats(ObjectPath path)
    {
    return new Stats(this, path);
    }
  }
}
