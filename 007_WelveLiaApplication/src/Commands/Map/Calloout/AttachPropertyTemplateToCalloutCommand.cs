/*
 * Immutable input that links one property template, by its integer id, to a callout.
 */
namespace WelveLia.Application.Commands.Map.Calloout;

public sealed record AttachPropertyTemplateToCalloutCommand(
    Guid CalloutId,
    int PropertyTemplateId) : BaseMapCommand;
