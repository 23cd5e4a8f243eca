/*
 * A record that carries only the ID of the callout to remove.
 */
namespace WelveLia.Application.Commands.Map.Calloout;

public sealed record RemoveCalloutMapCommand(Guid CalloutId) : BaseMapCommand;
