/*
 * Contract for elements that carry an optional, settable ExtensionElements block.
 */
using WelveLia.BpmnTools.Schema.Extensions;

namespace WelveLia.BpmnTools.Schema.Interfaces;

public interface IBpmnElementWithExtensions
{
    ExtensionElements? Extensions { get; set; }
}
