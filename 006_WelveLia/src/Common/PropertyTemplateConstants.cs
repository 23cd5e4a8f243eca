/*
 * Fixed Guid ids and Russian titles for three default property template groups, an order step, a
 * group-title length limit, and feature keys.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.Common
{
    public static class PropertyTemplateConstants
    {
        public const int ORDER_STEP = 10;
        public const uint PROPERTY_TEMPLATE_GROUP_TITLE_LIMIT = 50;

        /// <summary>
        /// Each Guid is parsed once at type initialisation, and these same values serve as keys in
        /// GetDefaultPropertyTemplateGroups.
        /// </summary>
        public static readonly Guid MainPropertyTemplateGroupId    = new Guid("a355e746-04fb-4f86-a8d4-05bc68d42e44");
        public static readonly Guid TmPropertyTemplateGroupId  = new Guid("cd7df77f-b75c-46e9-9f38-a37f9ce4bb1d");
        public static readonly Guid PmPropertyTemplateGroupId  = new Guid("361365e6-5f10-4113-93ad-a3ed7910a6d6");

        /// <summary>
        /// Returns a new mutable dictionary on each call, so a caller changing it does not affect
        /// other callers.
        /// </summary>
        public static Dictionary<Guid, string> GetDefaultPropertyTemplateGroups() => new()
        {
            { MainPropertyTemplateGroupId, "Основные" },
            { TmPropertyTemplateGroupId, "Монитор задач" },
            { PmPropertyTemplateGroupId, "Аналитик процессов" },
        };

        public static class Features
        {
            public const string Cascade = "cascade";
            public const string Link = "link";
            public const string Inheritance = "inheritance";
        }
    }
}
