// Tmds.DBus.Protocol 0.94 (the one Avalonia 12 brings) renamed Connection to DBusConnection.
global using Connection = Tmds.DBus.Protocol.DBusConnection;
global using TaskRecorder.Core.Linux.DBusWorkaround;
