/*
 * Defines enums for web host message kinds, the functions a broadcast can request, and the start,
 * check and stop steps of event catching.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog;
using System.Text.Json;
using TaskRecorder.WebMessagingHost.Connections;
using TaskRecorder.WebMessagingHost.Route;

namespace TaskRecorder.WebMessagingHost.Services
{
    public enum WebHostMessageType
    {
        /// <summary>
        /// None is the first member, so it is the default value, 0, in each of these enums.
        /// </summary>
        None,
        WaitStartBrowser,
        RegisterInstanceId,
        Ping,
        Message
    }

    enum BroadcastFunctions
    {
        None,
        Highlight,
        AttachUrl,
        AttachTitle,
        FindElement,
        FindElements,
        GetActiveInfo,
        ElementFunction
    }

    enum EventCatchFunction
    {
        None,
        Start,
        Check,
        Stop
    }
}
