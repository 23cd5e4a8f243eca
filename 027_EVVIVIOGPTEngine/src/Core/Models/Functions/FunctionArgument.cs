/*
 * Describes one function parameter: name, description, type and whether it is required.
 */
namespace EVVIVIO.GPT.Engine.Core.Models.Functions;

public class FunctionArgument
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string Type { get; set; }
    public bool IsRequired { get; set; }
}
