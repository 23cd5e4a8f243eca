/*
 * Publishes the Business Studio class names for EPC diagram shapes, grouped into core flow
 * elements, data and resource objects, and connectors. Unlike the BPMN constants, this class is
 * public, and as compile-time constants its values are copied into any assembly that references
 * them.
 */
namespace WelveLia.BusinessStudioTools.Constants;

public static class BsEpcConstants
{
    // Names of EPC related Business Studio diagram classes (MOCs)
    public static class Elements
    {
        // Core
        public const string Operator = "Operator";
        public const string Function = "Function";
        public const string Event = "Event";
        public const string ProcessInterface = "Process interface";

        // Data
        public const string OrganizationUnit = "Organization unit";
        public const string PaperDocument = "Paper document";
        public const string ElectronicDocument = "Electronic document";
        public const string Database = "Database";
        public const string Material = "Material";
        public const string InformationSystem = "Information system";
        public const string Term = "Term";
        public const string Information = "Information";
        public const string SetOfObjects = "Set of object";

        // Other
        public const string DynamicConnector = "Dynamic connector";
        /// <summary>
        /// The Russian-language name of the connector, kept alongside the English DynamicConnector
        /// so that either spelling can be recognised.
        /// </summary>
        public const string DynamicConnectorRus = "Динамическая соединительная линия";
    }
}
