using System;
using System.Collections.Generic;
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Core.Models
{
    public class CatchEventArgs : EventArgs
    {
        /// <summary>
        /// Set only by the constructor, so the action kind never changes for an instance.
        /// </summary>
        public BrowserEventType EventType { get; private set; }

        /// <summary>
        /// Public field with no initializer, so it stays null until something assigns it; check for
        /// null before reading keys.
        /// </summary>
        public Dictionary<string, string> Params;

        /// <summary>
        /// Calling page's URL
        /// </summary>
        public string URL { get; internal set; }

        /// <summary>
        /// Calling page's full HTML
        /// </summary>
        public string FullHTML { get; internal set; }

        /// <summary>
        /// Id of calling element if it has
        /// </summary>
        public string ElementId { get; internal set; }

        /// <summary>
        /// Первая class-запись calling element if it has
        /// </summary>
        public string ElementClass { get; internal set; }

        /// <summary>
        /// Name of calling element if it has
        /// </summary>
        public string ElementName { get; internal set;}

        /// <summary>
        /// XPath to calling element
        /// </summary>
        public string XPathToElement { get; internal set; }

        /// <summary>
        /// Absolute XPath to calling element
        /// </summary>
        public string AbsoluteXPathToElement { get; internal set; }

        /// <summary>
        /// Key
        /// </summary>
        public string Keys { get; internal set; }

        /// <summary>
        /// Internal, like the property setters, so only this assembly can create and fill these
        /// arguments; other assemblies only read them.
        /// </summary>
        internal CatchEventArgs(BrowserEventType eventType)
        {
            EventType = eventType;
        }
    }
}
