
/*
 * A record naming a callout and a property template to detach from it.
 */
namespace WelveLia.Application.Commands.Map.Calloout;

public sealed record DetachPropertyTemplateFromCalloutCommand(Guid CalloutId, int PropertyTemplateId) : BaseMapCommand;
