/*
 * Has no members, so a set instance serializes as an empty element.
 */
namespace WelveLia.RpaTools.Defenition;

public class XPathSettings
{
}
