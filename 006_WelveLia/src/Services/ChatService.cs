/*
 * Stores and serves the comments (chats) attached to one version of a process map, mapping the
 * Chat entities to view models that carry the author's user name and display name.
 * GetChatByProcess and GetExportChatByProcess read comments, and SendChatByProcess,
 * UpdateChatMessage and DeleteChatMessage change them through the shared database context, saving
 * straight away. Sending a comment can also flag it for approval when the agreement setting is on.
 * It can then notify and email the other users the map is shared with, but only inside an HTTP
 * request whose user has the notifications view permission.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.Core.Permission;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Settings.Enums;
using WelveLia.Domain.ProcessModeling.Entities.Approval;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.Models;
using WelveLia.Models.Email;
using WelveLia.PmmCore.Schema;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using WelveLia.Services.Interfaces.Core.Notification;
using WelveLia.Shared;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Helpers;
using WelveLia.ViewModels;
using static WelveLia.Helpers.MailHtmlMessageBuilder;

namespace WelveLia.Services;

public class ChatService : IChatService, IScopedService
{
    /// <summary>
    /// These dependencies are set only in the constructor and shared by every method; _context
    /// serves both the reads and the saves.
    /// </summary>
    private IMailService _mailService;
    private PSDatabaseContext _context;
    private IDateTimeProvider _dateTimeProvider;
    private ISettingsService _settingsService;
    private INotificationService _notificationService;
    private IStringLocalizer<SharedResource> _localizer;
    private IAccessEvaluationService _accessEvaluationService;
    
    /// <summary>
    /// Captured once at construction; outside an HTTP request it can be null despite the !
    /// operator, which is why SendChatByProcess checks it before notifying.
    /// </summary>
    private readonly HttpContext httpContext;

    public ChatService(
        IMailService mailService, PSDatabaseContext dbContext, IDateTimeProvider timeProvider,
        ISettingsService settingsService, INotificationService notificationService, IHttpContextAccessor httpContextAccessor,
        IStringLocalizer<SharedResource> localizer, IAccessEvaluationService accessEvaluationService)
    {
        _mailService = mailService;
        _context = dbContext;
        _dateTimeProvider = timeProvider;
        _settingsService = settingsService;
        _notificationService = notificationService;
        _localizer = localizer;
        _accessEvaluationService = accessEvaluationService;
        httpContext = httpContextAccessor.HttpContext!;
    }
    
    /// <summary>
    /// Returns every comment for the exact map id and version, oldest first, with author names
    /// resolved by one batched user query rather than one query per comment.
    /// </summary>
    public async Task<List<ChatViewModel>> GetChatByProcess(Guid nodeId, int version)
    {
        var chats = await _context.Chats.Where(x => x.ProcessId == nodeId && x.ProcessVersion == version).OrderBy(x => x.Date).ToListAsync();
        
        // Chat.UserId is a Guid but the user table key is a string, so ids are converted to
        // strings; Distinct keeps the IN list to one entry per author.
        var userIds = chats.Select(x => x.UserId.ToString()).Distinct().ToList();
        var users = await _context.Users
            .Where(x => userIds.Contains(x.Id))
            .ToListAsync();

        var response = new List<ChatViewModel>();
        foreach (var chat in chats)
        {
            // The lookup runs in memory over the loaded users; an author with no user row is shown
            // as "NotFound" instead of failing.
            var user = users.SingleOrDefault(x => x.Id == chat.UserId.ToString());
            
            var username = user?.UserName ?? "NotFound";
            var displayName = user?.DisplayName ?? "NotFound";
            
            response.Add(new ChatViewModel()
            {
                UserId = chat.UserId,
                Date = chat.Date,
                Id = chat.Id,
                ProcessId = chat.ProcessId,
                ProcessVersion = chat.ProcessVersion,
                Text = chat.Text,
                Username = username,
                DisplayName = displayName,
                ProcessIds = chat.ToNodeIds,
                StartX = chat.StartX,
                StartY = chat.StartY,
                EndX = chat.EndX,
                EndY = chat.EndY,
                IsReply = chat.IsReply,
                ParentId = chat.ParentId,
                EditDate = chat.EditDate,
                IsApproverComment = chat.IsApproverComment,
                IsApprovalComment = chat.IsApprovalComment
            });
        }

        return response;
    }

    /// <summary>
    /// Loads the comments for every (id, version) pair in parentNodes with one query, ordered by
    /// date, and maps them to export records whose id lists are strings.
    /// </summary>
    public async Task<ExportComment[]> GetExportChatByProcess(List<(Guid Id, int Version)> parentNodes)
    { 
        // The filter is built as an expression from one ProcessId/ProcessVersion pair per parent
        // node, so it can be translated to SQL rather than evaluated in memory.
        var filter = ExpressionTreeHelper.BuildFilterExpression<Chat>(
            parentNodes.Select(v => new ExpressionTreeHelper.ExpressionFilterParameters("ProcessId", v.Id, "ProcessVersion", v.Version)).ToArray());
        
        var chats = await _context.Chats
            .Where(filter)
            .OrderBy(x => x.Date).ToArrayAsync();

        var response = new ExportComment[chats.Length];
        for (int i = 0; i < chats.Length; i++)
        {
            var chat = chats[i];
            response[i] = new ExportComment()
            {
                UserId = chat.UserId,
                Date = chat.Date,
                Id = chat.Id,
                ProcessId = chat.ProcessId,
                ProcessVersion = chat.ProcessVersion,
                Text = !string.IsNullOrEmpty(chat.Text) && chat.Text.Length > 10000 
                    ? chat.Text.Substring(0, 10000)
                    : chat.Text,
                ToNodeIds = chat.ToNodeIds?.Select(v => v.ToString()).ToList(),
                ToConnectorsIds = chat.ToConnectorsIds?.Select(v => v.ToString()).ToList(),
                IsReply = chat.IsReply,
                ParentId = chat.IsReply ? chat.ParentId.ToString() : null, // a top-level comment has none, as the import reads it
                EditDate = chat.EditDate
            };
        }
        
        return response;
    }
    
    /// <summary>
    /// Creates a comment by userId on the requested map version, saves it, then tries to notify and
    /// mail the map's other share recipients; the saved comment is returned even when notification
    /// is skipped.
    /// </summary>
    public async Task<ChatViewModel> SendChatByProcess(ChatMessageRequest request, Guid userId)
    {
        var username = "NotFound";
        var displayName = "NotFound";

        var user = await _context.Users
            .FirstOrDefaultAsync(x => x.Id == userId.ToString());
            
        if (user is not null)
        {
            username = user.UserName;
            displayName = user.DisplayName;
        }
        
        var entity = new Chat()
        {
            ProcessVersion = request.ProcessVersion,
            Date = _dateTimeProvider.UtcNow,
            ProcessId = request.ProcessId,
            Text = request.Text,
            UserId = userId,
            ToNodeIds = request.Ids,
            StartX = request.StartX,
            EndX = request.EndX,
            StartY = request.StartY,
            EndY = request.EndY,
            IsReply = request.IsReply,
            ParentId = request.ParentId,
        };
        
        // With the agreement setting enabled, every new comment is an approval comment, and
        // IsApproverComment records whether the author is an approver; the string comparison is
        // exact, so "True" leaves both flags false.
        var setting = await _settingsService.GetSettingsByKeyAsync(SettingsKey.agreement);
        
        if (setting.Setting["Enabled"].Value == "true")
        {
            // Looks through all approval processes of this map, for any version, to see whether
            // any stage run lists userId among its approvers.
            var approvalStageRunAny = await _context.ApprovalProcesses.Where(approval => approval.MapId == request.ProcessId)
                .SelectMany(approval => approval.StageRuns)
                .AnyAsync(stage => stage.Approvers.Any(approver => approver.ApproverId == userId));

            entity.IsApprovalComment = true;
            entity.IsApproverComment = approvalStageRunAny;
        }

        await _context.Chats.AddAsync(entity);
        // The save happens before the response is built, so the returned Id and flags match the
        // stored row.
        await _context.SaveChangesAsync();

        var response = new ChatViewModel()
        {
            UserId = entity.UserId,
            Date = entity.Date,
            Id = entity.Id,
            ProcessId = entity.ProcessId,
            ProcessVersion = entity.ProcessVersion,
            Text = entity.Text,
            Username = user?.UserName ?? "NotFound",
            DisplayName = user?.DisplayName ?? "NotFound",
            ProcessIds = entity.ToNodeIds,
            StartX = entity.StartX,
            StartY = entity.StartY,
            EndX = entity.EndX,
            EndY = entity.EndY,
            IsReply = entity.IsReply,
            ParentId = entity.ParentId,
            EditDate = entity.EditDate,
            IsApproverComment = entity.IsApproverComment,
            IsApprovalComment = entity.IsApprovalComment
        };
        
        // Outside a request there is nobody to check permissions for, so the comment stays saved
        // and no notification or mail is sent.
        if (httpContext is null) return response;
        
        var userDto = new UserDto(httpContext.User);
        
        // The permission check is made for the request's user, not for the recipients; any granted
        // key matching the notifications view permission enables the rest.
        var permissions = await _accessEvaluationService.GetPermissions(userDto, s => s == "permission.core.notifications.view");

        if (permissions.Any())
        {
            var map = await _context.Maps
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == request.ProcessId);

            if (map is not null)
            {
                // Recipients are the distinct users the map is shared with, minus the sender; the
                // sender is identified by the request user's id, not by the userId argument.
                List<string> recipientIds = await _context.MapShares
                    .AsNoTracking()
                    .Where(share => share.MapId == map.Id &&
                                    share.SharedTo != userDto.Id.ToString())
                    .Select(share => share.SharedTo)
                    .Distinct()
                    .ToListAsync();
            
                // SharedTo values that do not parse as Guids become Guid.Empty and are dropped, so
                // a share held by "abc" gets no in-app notification.
                var toUsers = recipientIds
                    .Select(id => Guid.TryParse(id, out var guid) ? guid : Guid.Empty)
                    .Where(id => id != Guid.Empty)
                    .ToList();
                
                await _notificationService.AddNotification(new NotificationCreateRequest
                {
                    Type = NotificationType.Comment,
                    Description = request.Text,
                    Identificator = request.ProcessId,
                    IdentificatorValue = request.ProcessVersion,
                    ToUsers = toUsers
                });
                
                // The mail list is looked up from the unparsed string ids, so it can include
                // recipients that the Guid filter above dropped.
                var users = await _context.Users
                    .Where(u => recipientIds.Contains(u.Id))
                    .ToArrayAsync();
            
                // The subject comes from the localized "NewComment" resource, and the map link in
                // the body is built from the request's Origin header, the map id and the comment's
                // version.
                await _mailService.TrySendMailAsync(new MailHtmlMessage(
                    _localizer["NewComment"].Value,
                    await Nodes.NewComment(request.Text, displayName, map.Title,
                        Urls.ToMapProcess(httpContext.Request.Headers.Origin!, map.Id, request.ProcessVersion), _localizer),
                    users.Select(u 
                        => new MailCorrespondent(u.DisplayName, u.Email!)).ToArray()
                ));
            }
        }

        return response;
    }

    /// <summary>
    /// Replaces the text and sets EditDate, keeping the original Date and position; an unknown id
    /// returns an empty view model with a default Id instead of throwing.
    /// </summary>
    public async Task<ChatViewModel> UpdateChatMessage(ChatMessageRequest request)
    {
        var message = await _context.Chats
            .FirstOrDefaultAsync(x => x.Id == request.Id);
        
        var response = new ChatViewModel();

        if (message is not null)
        {
            message.Text = request.Text;
            message.EditDate = _dateTimeProvider.UtcNow;
            
            // Saved before the author lookup, so the response shows the stored text and edit time.
            await _context.SaveChangesAsync();
            
            var user = await _context.Users
                .Where(x => x.Id == message.UserId.ToString())
                .FirstOrDefaultAsync();
            
            response.Id = message.Id;
            response.UserId = message.UserId;
            response.Username = user?.UserName ?? "NotFound";
            response.DisplayName = user?.DisplayName ?? "NotFound";
            response.Date = message.Date;
            response.Text = message.Text;
            response.ProcessId = message.ProcessId;
            response.ProcessVersion = message.ProcessVersion;
            response.ProcessIds = message.ToNodeIds;
            response.StartX = message.StartX;
            response.EndX = message.EndX;
            response.StartY = message.StartY;
            response.EndY = message.EndY;
            response.IsReply = message.IsReply;
            response.ParentId = message.ParentId;
            response.EditDate = message.EditDate;
            response.IsApprovalComment = message.IsApprovalComment;
            response.IsApproverComment = message.IsApproverComment;
        }

        return response;
    }

    /// <summary>
    /// Deletes a comment and its direct replies, then returns the map id and version the comment
    /// belonged to; an unknown id throws NotFoundException.
    /// </summary>
    public async Task<(Guid, int)> DeleteChatMessage(Guid id)
    {
        var message = await _context.Chats.FirstOrDefaultAsync(x => x.Id == id) ??
                      throw new NotFoundException("Message is not found");

        // Only replies whose ParentId is this comment are removed; replies to those replies are
        // not searched.
        var reply = await _context.Chats.Where(x => x.ParentId == id).ToListAsync();

        if (reply is not null && reply.Count > 0)
        {
            _context.Chats.RemoveRange(reply);
            // The replies are saved in their own call before the parent is removed, so if the
            // second save fails, the replies are already gone.
            await _context.SaveChangesAsync();
        }

        _context.Chats.Remove(message);
        await _context.SaveChangesAsync();

        // The id and version are read from the entity still held in memory after its removal.
        return (message.ProcessId, message.ProcessVersion);
    }
}
