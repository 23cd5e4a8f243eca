/*
 * Record that carries an interaction context as a message's metadata.
 */
namespace WelveLia.AI.Models.Interaction;

public sealed record AiMessageMetadata(
    AiInteractionContext Interaction);
