/*
 * Has no members, so it serializes as an empty Namespaces element inside Script.
 */
namespace WelveLia.RpaTools.Defenition;

public class Namespaces
{
}
