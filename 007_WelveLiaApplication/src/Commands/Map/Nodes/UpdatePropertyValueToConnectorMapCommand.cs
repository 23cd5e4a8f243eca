
/*
 * Carries a non-nullable string value for one connector's property.
 */
namespace WelveLia.Application.Commands.Map.Nodes;

public sealed record UpdatePropertyValueToConnectorMapCommand(
   Guid ConnectorId,
   Guid PropertyId,
   int PropertyTemplateId,
   string Value
) : BaseMapCommand;
