/*
 * Reports a map title rejected as empty or whitespace, and echoes the title in the message.
 */
namespace WelveLia.Domain.ProcessModeling.Exceptions;

public class InvalidMapTitleException(Guid mapId, string title)
    : MapDomainException(mapId, $"Invalid title provided for map '{mapId}': '{title}'. Title cannot be empty or whitespace.");
