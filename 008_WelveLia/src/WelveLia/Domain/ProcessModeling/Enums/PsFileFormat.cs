using System.ComponentModel;

namespace WelveLia.Domain.ProcessModeling.Enums
{
    /// <summary>
    /// Description gives the extension with its dot. docx and pdf carry no Description.
    /// </summary>
    public enum PsFileFormat
    {
        [Description(".pmm")]
        pmm = 1,
        [Description(".bpmn")]
        bpmn = 2,
        docx = 3,
        pdf = 4,
        [Description(".pmc")]
        pmc = 5,
        [Description(".vsdx")]
        vsdx = 6,
        [Description(".xlsx")]
        xlsx = 10,
        [Description(".json")]
        json = 7,
        [Description(".xml")]
        xml = 8,
        // A .vsdx of a map exported to Visio: its masters carry the element names, no comparison table.
        VisioExported = 9,
        // The names the importers and exporters use. Bis: BusinessStudio's .xml; JSON_PAKC: the
        // configuration package of PSModelService, written by the .pmc exporter.
        Pmm = pmm, Bpmn = bpmn, BPMN = bpmn, Pmc = pmc, JSON_PAKC = pmc, Visio = vsdx, Excel = xlsx, Xlsx = xlsx,
        Json = json, JSON = json, Bis = xml
    }
}
