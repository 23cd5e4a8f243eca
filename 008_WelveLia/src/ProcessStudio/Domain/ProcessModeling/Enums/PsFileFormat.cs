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
        xlsx = 6,
        [Description(".json")]
        json = 7,
        [Description(".xml")]
        xml = 8
    }
}
