/*
 * Names the relationship kinds used for connectors between elements as string constants, each
 * equal to its own identifier, so a value can be compared or stored as plain text.
 */
namespace WelveLia.Shared.Constants;

public static class ArchiMateConnectors
{
	public const string Composition = "Composition";
	public const string Aggregation = "Aggregation";
	public const string Assignment = "Assignment";
	public const string Realization = "Realization";
	public const string Serving = "Serving";
	public const string Access = "Access";
	public const string Influence = "Influence";
	public const string Association = "Association";
	public const string Trigger = "Trigger";
	public const string Flow = "Flow";
	public const string Specialization = "Specialization";
}
