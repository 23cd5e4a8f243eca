/*
 * EPC notation element names and one property name, visible only inside this assembly.
 */
namespace WelveLia.VisioTools.VisioConstants.Notations
{
    internal static class EpcConstants
    {
        public static class Elements
        {
            /// <summary>
            /// Values are title case, unlike the lowercase BPMN element names, and the connectors
            /// are uppercase OR, XOR and AND.
            /// </summary>
            public const string Or = "OR";
            public const string Xor = "XOR";
            public const string And = "AND";
            public const string Event = "Event";
            public const string Function = "Function";
            public const string Component = "Component";
            public const string ProcessPath = "Process path";
            public const string ProcessGroup = "Process group";
            public const string OrgUnit = "Organizational unit";
            public const string EnterpriseArea = "Enterprise area";
            /// <summary>
            /// The space after the slash is part of the value.
            /// </summary>
            public const string InfoOrMaterial = "Information/ Material";
        }

        public static class Properties
        {
            public const string ByteGuid = "ByteGuid";
        }
    }
}
