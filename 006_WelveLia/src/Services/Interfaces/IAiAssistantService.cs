/*
 * Scoped contract for a user's AI assistant chat sessions. It covers fetching a session by an
 * optional ID, listing, renaming, deleting, moving, pinning, searching, branch selection,
 * processing messages and marking responses as read.
 */
using Microsoft.AspNetCore.Http;
using WelveLia.Application.DTOs.Gpt;
using WelveLia.Common.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;

namespace WelveLia.Services.Interfaces;

public interface IAiAssistantService : IScopedService
{
    Task<AiSessionDto> GetSessionAsync(
        Guid? sessionId,
        UserDto userDto,
        CancellationToken ct
    );

    /// <summary>
    /// Takes the message as an optional command and text with a caller-supplied message ID,
    /// uploaded files, IDs of files already stored, and JSON strings for metadata and pinned maps.
    /// The baseUrl and token are supplied by the caller.
    /// </summary>
    Task ProcessUserMessageAsync(Guid sessionId,
        UserDto userDto,
        string? command,
        string? message,
        string messageId,
        IFormFileCollection? files,
        Guid[]? attachedFileIds,
        string? metadataJson,
        string? pinnedMapsJson,
        string baseUrl,
        string token,
        CancellationToken ct
    );

    Task<List<AiSessionShortDto>> GetSessionsAsync(
        UserDto  userDto, 
        CancellationToken ct);

    Task<AiChatActivityDto> MarkReadAsync(
        Guid sessionId,
        Guid responseId,
        UserDto user,
        CancellationToken ct);

    Task RenameSessionAsync(
        Guid sessionId,
        UserDto user,
        string newName,
        CancellationToken ct);

    Task DeleteSessionAsync(
        Guid sessionId,
        UserDto userDto,
        CancellationToken ct
    );

    /// <summary>
    /// This is the only synchronous member and the only one that takes no user.
    /// </summary>
    void CancelGeneration(Guid sessionId);

    Task MoveSessionAsync(
        Guid sessionId,
        int direction, // 1 = вниз, -1 = вверх
        UserDto user,
        CancellationToken ct);

    Task SelectBranchAsync(
        Guid sessionId,
        Guid messageId,
        UserDto user,
        CancellationToken ct);


    Task PinSessionAsync(Guid sessionId, UserDto user, CancellationToken ct);
    Task UnpinSessionAsync(Guid sessionId, UserDto user, CancellationToken ct);

    Task<List<ChatSearchResultDto>> SearchMessagesAsync(
        string? query,
        int limit,
        UserDto user,
        CancellationToken ct);
}
