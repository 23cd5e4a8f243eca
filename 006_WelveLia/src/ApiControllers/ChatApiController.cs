/*
 * Handles a process node's chat over HTTP and pushes every change to connected clients in real
 * time. Each write action calls IChatService first and then raises the matching SignalRService
 * event with the data the service returned. Sending and updating broadcast only when the service
 * returns a message, while deleting always broadcasts once the service call completes. The
 * sender's identity comes from ICurrentUser, not from the request body. Sending, updating and
 * deleting also require the Pro licence attribute, on top of the class-wide authentication and
 * base licence checks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using WelveLia.Application.Common.Interfaces;
using WelveLia.InputModels;
using WelveLia.Services;
using WelveLia.Services.Interfaces;
using WelveLia.Infrastructure.Auth.Licence;
using WelveLia.ViewModels;

namespace WelveLia.ApiControllers;

/// <summary>
/// API controller for managing process chat messages, providing endpoints to send, update, and delete chat messages associated with process nodes, 
/// as well as to retrieve chat history for specific processes. 
/// </summary>
/// <remarks>All actions require authentication. Chat message creation and updates are available only to users with
/// Pro or higher licenses. This controller enables collaborative discussion and communication within process management
/// workflows. All request and response bodies are in JSON format.</remarks>
[Authorize]
[BaseLicensedResource]
[Route("api/v0/[action]")]
[ApiController]
[Tags("Process Chat API")]
public class ChatApiController : ControllerBase
{
    /// <summary>
    /// Stores and reads chat messages; every action goes through this service first.
    /// </summary>
    private readonly IChatService _chatService;
    /// <summary>
    /// Supplies the authenticated user's id that is used as the sender of new messages.
    /// </summary>
    private readonly ICurrentUser _currentUser;
    /// <summary>
    /// Sends the real-time events; it is called only after the service has succeeded.
    /// </summary>
    private readonly SignalRService _signalRService;
    
    public ChatApiController(
        IChatService chatService,
        ICurrentUser currentUser,
        SignalRService signalRService
    )
    {
        _chatService = chatService;
        _currentUser = currentUser;
        _signalRService = signalRService;
    }
    
    // GET api/v0/get-chat-by-process
    /// <summary>
    /// Retrieves all chat messages associated with the specified process node and version.
    /// </summary>
    /// <remarks>This method returns the complete chat history for the given process node and version. The
    /// response may be large if the process has many messages.</remarks>
    /// <param name="nodeId">The unique identifier of the process node for which to retrieve chat messages.</param>
    /// <param name="version">The version number of the process used to filter chat messages.</param>
    /// <returns>An action result containing a list of chat messages for the specified process node and version.</returns>
    [HttpGet]
    [ActionName("get-chat-by-process")]
    public async Task<IActionResult> GetChatByProcess(Guid nodeId, int version)
    {
        // Messages are filtered by both node and version, so the same node id with another version
        // number yields a different list.
        List<ChatViewModel> chatMessages = await _chatService.GetChatByProcess(nodeId, version);

        return Ok(chatMessages);
    }
    
    // POST api/v0/send-chat-by-process
    /// <summary>
    /// Sends a chat message associated with a specific process node and broadcasts it to all connected clients.
    /// </summary>
    /// <remarks>This endpoint requires the user to have a Professional or higher license and to be
    /// authenticated. A successful response indicates that the message was sent and broadcast to all subscribers of the
    /// process node.</remarks>
    /// <param name="request">The chat message request containing the content, sender, and target process node information.</param>
    /// <returns>An <see cref="IActionResult"/> indicating the result of the operation.</returns>
    [HttpPost]
    [ProLicensedResource]
    [ActionName("send-chat-by-process")]
    public async Task<IActionResult> SendChatByProcess(ChatMessageRequest request)
    {
        // The user id is taken from the authenticated context, so a client cannot post a message
        // in someone else's name through the body.
        Guid currentUserId = _currentUser.GetUserId();
        
        var result = await _chatService.SendChatByProcess(request, currentUserId);
        
        // A null result means no message was produced; nothing is broadcast, yet the client still
        // gets 200 with no body.
        if (result != null)
        {
            // CancellationToken.None is passed, so the broadcast is not cancelled even if the
            // sending client disconnects after the message is stored.
            await _signalRService.ChatMessageEvent(result, CancellationToken.None);
        }
        
        return Ok();
    }
    
    
    // POST api/v0/update-chat-message
    /// <summary>
    /// Updates the content of an existing chat message and notifies subscribers of the change.
    /// </summary>
    /// <remarks>This endpoint requires the user to have a Professional license or higher. The updated
    /// message is broadcast to all subscribers of the associated process node.</remarks>
    /// <param name="request">The chat message request containing the updated content and identifiers for the message and process node.</param>
    /// <returns>An <see cref="IActionResult"/> indicating success.</returns>
    [HttpPost]
    [ProLicensedResource]
    [ActionName("update-chat-message")]
    public async Task<IActionResult> UpdateChatMessage(ChatMessageRequest request)
    {
        Guid currentUserId = _currentUser.GetUserId();
        
        // The service receives only the request; which message changes and how is decided from the
        // request's own identifiers.
        var result = await _chatService.UpdateChatMessage(request);
        
        // Subscribers are notified only when the service returns the updated message; otherwise
        // the action still answers 200.
        if (result != null)
        {
            await _signalRService.ChatMessageUpdatedEvent(result);
        }
        
        return Ok();
    }
    
    // GET api/v0/delete-chat-message
    /// <summary>
    /// Deletes the specified chat message and notifies subscribers of the deletion.
    /// </summary>
    /// <remarks>This method requires the requesting user to have a Professional license or higher. All
    /// subscribers of the associated process node are notified of the deletion via a real-time event.</remarks>
    /// <param name="id">The unique identifier of the chat message to delete.</param>
    /// <returns>An <see cref="IActionResult"/> indicating the result of the delete operation.</returns>
    [HttpGet]
    [ProLicensedResource]
    [ActionName("delete-chat-message")]
    public async Task<IActionResult> DeleteChatMessage(Guid id)
    {
        // The service returns the deleted message's node id and version, because only the message
        // id arrives and the event has to reach the right node's chat.
        var (nodeId, version) = await _chatService.DeleteChatMessage(id);
        
        // This event always follows a completed delete, so every subscriber of that node and
        // version can remove the message.
        await _signalRService.ChatMessageDeletedEvent(id, nodeId, version);
        
        return Ok();
    }
}
