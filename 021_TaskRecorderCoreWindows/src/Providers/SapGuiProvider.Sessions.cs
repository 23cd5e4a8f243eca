using System.Reflection;
using sapfewse;

namespace TaskRecorder.Core.Windows.Providers;

public partial class SapGuiProvider
{
    /// <summary>
    /// The sessions of every connection of the scripting engine behind the ROT entry, connection
    /// by connection. Read lazily, so each enumeration asks SAP GUI again.
    /// </summary>
    private static IEnumerable<GuiSession> GetAllSession(object rot)
    {
        var application = (GuiApplication)rot.GetType().InvokeMember("GetScriptingEngine", BindingFlags.InvokeMethod, null, rot, null);
        foreach (GuiConnection connection in application.Connections)
            foreach (GuiSession session in connection.Sessions)
                yield return session;
    }
}
