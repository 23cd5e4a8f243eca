/*
 * Holds XML namespace URIs for the BPMN 2.0 model, the BPMN diagram interchange, the shared DI and
 * DC schemas, and one extension namespace.
 */
namespace WelveLia.BpmnTools.Constants;

internal static class BpmnConstants
{
    public static class Schemas
    {
        public const string Model = "http://www.omg.org/spec/BPMN/20100524/MODEL";
        public const string BpmnDI = "http://www.omg.org/spec/BPMN/20100524/DI";
        public const string DI = "http://www.omg.org/spec/DD/20100524/DI";
        public const string DC = "http://www.omg.org/spec/DD/20100524/DC";
        public const string Bizagi = "http://www.bizagi.com/bpmn20";
    }
}
