/*
 * Runs the AI chat assistant for one user. It reads and lists the user's chat sessions, manages
 * their name, pin, order, branch, read and delete state, and drives one chat turn from start to
 * finish. In ProcessUserMessageAsync a turn stores new and referenced files, saves the user
 * message and pushes it over SignalR, then opens an activity record. It then streams the agent
 * reply and stores the agent's serialized conversation thread on the session row. The activity is
 * closed as Completed, Failed or Cancelled, and CancelGeneration stops a running turn through the
 * per-session cancellation registry the turn began with.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using EVVIVIO.GPT.Engine.Core;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs.Gpt;
using WelveLia.Application.DTOs.Gpt.Map;
using WelveLia.Application.Enums.AiAssistant;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Ai;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities;
using WelveLia.Domain.Gpt.Entities;
using WelveLia.Domain.Gpt.Enums;
using WelveLia.Helpers;
using WelveLia.Helpers.AiParser;
using WelveLia.AI.Models;
using WelveLia.AI.Agents;
using WelveLia.AI.Services;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Resources;
using WelveLia.SerializationTypes;
using WelveLia.Services.ExternalStorage;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.DTOs.ProcessModeling;
using WelveLia.Services.Core.AccessRules;
using WelveLia.Services.AiAssistant.Conversations;

namespace WelveLia.Services.AiAssistant
{
	/// <summary>
	/// Registered as a scoped service. AiChatActivityService and AiConversationService are resolved
	/// from the injected service provider on each call instead of being constructor arguments.
	/// </summary>
	public class AiAssistantService(
		FilesService filesService,
		ISettingsService settingsService,
		CredentialsService credentialsService,
		SignalRService signalRService,
		IDateTimeProvider dateTimeProvider,
		PSDatabaseContext psDatabaseContext,
		IExternalStorageService externalStorageService,
		IStringLocalizer<SharedResource> localizer,
		ICacheService cacheService,
		IAiMessageParser parser,
		ILogger<AiAssistantService> logger,
		IProcessMapAiService processMapAiService,
		IAccessEvaluationService accessEvaluation,
		IAiServiceFactory aiServiceFactory,
		IServiceProvider serviceProvider,
		IAiGenerationCancellation generationCancellation)
		: IAiAssistantService, IScopedService
	{
		/// <summary>
		/// Each primary-constructor dependency is copied into a readonly field, and the methods
		/// below work through these fields.
		/// </summary>
		private readonly FilesService _filesService = filesService;
		private readonly ISettingsService _settingsService = settingsService;
		private readonly CredentialsService _credentialsService = credentialsService;
		private readonly SignalRService _signalRService = signalRService;
		private readonly IDateTimeProvider _dateTimeProvider = dateTimeProvider;
		private readonly PSDatabaseContext _psDatabaseContext = psDatabaseContext;
		private readonly IExternalStorageService _externalStorageService = externalStorageService;
		private readonly IStringLocalizer<SharedResource> _localizer = localizer;
		private readonly ICacheService _cacheService = cacheService;
		private readonly IAiMessageParser _messageParser = parser;
		private readonly ILogger<AiAssistantService> _logger = logger;
		private readonly IProcessMapAiService _processMapAiService = processMapAiService;
		private readonly IAccessEvaluationService _accessEvaluation = accessEvaluation;
		private readonly IAiServiceFactory _aiServiceFactory = aiServiceFactory;
		private readonly IServiceProvider _serviceProvider = serviceProvider;
		private readonly IAiGenerationCancellation _generationCancellation = generationCancellation;
		#region Public methods

		/// <inheritdoc />
		public async Task<AiSessionDto> GetSessionAsync(Guid? id, Services.Interfaces.Core.Identity.Users.UserDto user, CancellationToken ct)
		{
			// Stays empty unless the GenerateSpace check below adds to it, so a new or unknown
			// session is returned with no commands.
			List<AiAssistantCommand> commands = [];

			// With no id the caller gets a fresh, unsaved session id, an empty name and New
			// status, and nothing is written to the database.
			if (!id.HasValue)
			{
				return new AiSessionDto(Guid.NewGuid(), commands, string.Empty, AiCallbackStatus.New,
					[]);
			}

			// Filtering on CreatedBy and DeletedOn makes another user's session, or a deleted one,
			// look the same as a session that does not exist.
			AiSession? session = await _psDatabaseContext.AiSessions.AsNoTracking()
				.FirstOrDefaultAsync(s => s.Id == id.Value && s.CreatedBy == user.Id && s.DeletedOn == null, ct);

			if (session is null)
			{
				// The requested id is echoed back with the default name. The row itself is created
				// later by CreateSessionIfNotExistsAsync when a message is sent.
				return new AiSessionDto(id.Value, commands, "AI Session", AiCallbackStatus.New,
					[]);
			}

			// Only user and assistant rows are returned, oldest first. Rows with any other role
			// are left out. Each attachment name is rebuilt as Title.Extension, so Title report
			// with Extension pdf gives report.pdf.
			List<AiSessionMessageDto> messages = await _psDatabaseContext.AiSessionMessages
				.Include(m => m.AttachedFiles)
				.Where(m => m.SessionId == id.Value && (m.Role == AuthorRole.Assistant || m.Role == AuthorRole.User))
				.OrderBy(m => m.CreatedOn)
				.Select(m => new AiSessionMessageDto(
					m.Id,
					m.Role,
					m.Message,
					m.AttachedFiles.Select(af => new AiAttachedFileDto(af.Id, $"{af.Title}.{af.Extension}")),
					m.CreatedOn,
					m.BlocksJson,
					m.ParentMessageId,
					m.RequestContextJson))
				.ToListAsync(ct);

			// The newest assistant message by date is the one whose content decides whether a
			// space can be generated.
			AiSessionMessageDto? lastAi = messages
				.Where(x => x.Role == AuthorRole.Assistant)
				.OrderByDescending(x => x.Date)
				.FirstOrDefault();

			// Reads as lastAi not null and status Completed or New. In any other status, such as
			// Pending during a running reply, no command is offered.
			if (lastAi is not null && session.Status is AiCallbackStatus.Completed or AiCallbackStatus.New)
			{
				AiTreeDto? aiTree = await ExtractTreeFromMessageAsync(lastAi.Message, ct);
				// GenerateSpace is offered only if the parsed tree has at least one item with a
				// Map and the access rule allows creating spaces. The access check runs only after
				// the tree test passes, because && short-circuits.
				if (aiTree?.Items.Any(x => x.Map is not null) == true &&
					await _accessEvaluation.IsAllowedAction(user, "ModuleProcessMapFunctionsSpacesActionsCreateKey") == true)
				{
					commands.Add(new AiAssistantCommand(
						NamingHelper.GetEnumDescriptionOrName(AiAssistantCommandType.GenerateSpace),
						_localizer["GenerateSpace"]));
				}
			}

			// An empty stored name falls back to the same default name used for unknown sessions.
			string sessionName = !string.IsNullOrEmpty(session.Name) ? session.Name : "AI Session";
			// Status, unread flag, activity version and request and response ids come from the
			// activity snapshot of the session row, not directly from session.Status.
			AiChatActivityDto activity = AiChatActivityService.Snapshot(session);
			return new AiSessionDto(session.Id, commands, sessionName, activity.Status, messages, session.ActiveLeafMessageId,
				activity.HasUnreadMessages,
				activity.ActivityVersion,
				activity.RequestId,
				activity.ResponseId);
		}

		/// <inheritdoc />
		public async Task ProcessUserMessageAsync(
		Guid sessionId,
		Services.Interfaces.Core.Identity.Users.UserDto userDto,
		string command,
		string message,
		string messageId,
		IFormFileCollection files,
		Guid[] attachedFileIds,
		string? metadataJson,
		string? pinnedMapsJson,
		string? baseUrl,
		string? token,
		CancellationToken ct)
		{
			if (!string.IsNullOrWhiteSpace(command) && !string.IsNullOrWhiteSpace(message))
			{
				throw new AiAssistantException(_localizer["CommandOrMessageRequired"]);
			}

			// The client supplies the user message id. It must parse as a Guid because it becomes
			// the primary key of the saved message and the target of the error event below.
			if (!Guid.TryParse(messageId, out Guid parsedMessageId))
			{
				throw new AiAssistantException(_localizer["InvalidMessageId"]);
			}

			// Checked before any upload or database write, so an unconfigured AI leaves nothing
			// stored for this message.
			bool isAiConfigured = await _aiServiceFactory.IsAiConfiguredAsync(ct);
			if (!isAiConfigured)
			{
				string error = _localizer["AiNotConfigured"];
				_logger.LogWarning("AI is not configured. SessionId: {SessionId}", sessionId);
				throw new AiAssistantException(error ?? "AI is not configured. Configure it in Process management -> AI Assistant.");
			}

			// A separate id for the reply, created up front so that the Pending event, the
			// activity record and the stored assistant message all refer to the same message.
			Guid assistantMessageId = Guid.NewGuid();
			// Tells the catch blocks whether BeginAsync succeeded, so they finish only an activity
			// that was actually begun.
			bool activityStarted = false;
			try
			{
				List<AiAttachedFileDto> attachedFiles = [];
				if (files.Any())
				{
					// Each new upload is stored under the user's id and gets its storage id from
					// the external store. It keeps the client's file name for display.
					foreach (IFormFile attachedFile in files)
					{
						Guid attachedFileId = await _externalStorageService.Upload(
							userDto.Id.ToString(),
							attachedFile,
							cancellationToken: ct);
						attachedFiles.Add(new AiAttachedFileDto(attachedFileId, attachedFile.FileName));
					}
				}

				// Ids of earlier uploads are resolved through Usage. Only the files it returns are
				// attached, each named Title.Extension.
				if (attachedFileIds.Any())
				{
					var existingFiles = await _externalStorageService.Usage(attachedFileIds, ct);
					foreach (var file in existingFiles)
					{
						attachedFiles.Add(new AiAttachedFileDto(file.Id, $"{file.Title}.{file.Extension}"));
					}
				}

				// The user message is saved and pushed before the agent runs, so it stays stored
				// even if the agent later fails. It always has the User role and Completed status.
				await SaveUserMessageAndNotifyAsync(new AiCallbackDto(
						sessionId,
						AuthorRole.User,
						parsedMessageId,
						AiCallbackStatus.Completed,
						MessageUpdateType.Replace,
						message),
					userDto, attachedFiles, ct);

				// The activity begins only after the user message is saved. If saving throws, no
				// activity exists and the catch blocks skip FinishAsync.
				await _serviceProvider.GetRequiredService<AiChatActivityService>().BeginAsync(
					sessionId, userDto.Id, assistantMessageId, ct);
				activityStarted = true;

				// Announces an empty assistant message in Pending status under assistantMessageId
				// before the agent is started.
				var initialAiPayload = new AiCallbackSignalRDto(
					assistantMessageId,
					sessionId,
					AiCallbackStatus.Pending,
					MessageUpdateType.Replace,
					string.Empty,
					null,
					null,
					AuthorRole.Assistant);
				await _signalRService.SendAiCallbackEvent(initialAiPayload, ct);

				List<WelveLia.AI.Models.PinnedMapReference>? pinnedMapsReferences = null;

				// Pinned maps are optional context. Any failure here, including an id that
				// Guid.Parse rejects, is logged, and the turn continues with no pinned maps at all
				// because the assignment never completes.
				if (!string.IsNullOrWhiteSpace(pinnedMapsJson))
				{
					try
					{
						_logger.LogDebug("Deserializing pinnedMaps JSON: {Json}", pinnedMapsJson);
						
						var pinnedMaps = JsonSerializer.Deserialize<List<PinnedMapDto>>(pinnedMapsJson);
						if (pinnedMaps != null && pinnedMaps.Any())
						{
							// Entries with a blank id or name are dropped, so two entries where
							// one has an empty name yield one reference.
							pinnedMapsReferences = pinnedMaps
								.Where(pm => !string.IsNullOrWhiteSpace(pm.Id) && !string.IsNullOrWhiteSpace(pm.Name))
								.Select(pm => new WelveLia.AI.Models.PinnedMapReference(
									Guid.Parse(pm.Id),
									pm.Name))
								.ToList();
							
							if (pinnedMapsReferences.Any())
							{
								_logger.LogInformation(
									"Deserialized {Count} pinned maps: {MapIds}", 
									pinnedMapsReferences.Count, 
									string.Join(", ", pinnedMapsReferences.Select(m => m.MapId)));
							}
						}
					}
					catch (Exception ex)
					{
						_logger.LogWarning(ex, 
							"Failed to deserialize pinnedMaps JSON: {PinnedMapsJson}", 
							pinnedMapsJson);
					}
				}

				IAgentExecutionService? agentExecutionService = 
					await _aiServiceFactory.CreateAgentExecutionServiceAsync(ct);

				// A null service means the AI services could not be built even though
				// IsAiConfiguredAsync passed. The AiAssistantException thrown here is rethrown by
				// the matching catch after the activity is failed.
				if (agentExecutionService is null)
				{
					string error = _localizer["FailedToInitializeAi"];
					_logger.LogError("Failed to create AgentExecutionService. SessionId: {SessionId}", sessionId);
					throw new AiAssistantException(error ?? "Failed to initialize AI services");
				}

				using IAiGenerationScope generation =
					_generationCancellation.Begin(sessionId, ct);
				using CancellationTokenSource linkedCts = CancellationTokenSource.CreateLinkedTokenSource(generation.Token);

				// The generation scope is begun for this session id, and its token flows on
				// through linkedCts; both are disposed when the try block ends. A null thread
				// means there is no stored state or the load failed, and the agent then starts
				// without history.
				Microsoft.Agents.AI.AgentSession? existingThread = await LoadThreadFromSessionAsync(sessionId, linkedCts.Token);

				// Runs the agent in CHAT mode with the user text, pinned maps and prior thread
				// under assistantMessageId. The returned thread is the one stored for the next
				// turn.
				Microsoft.Agents.AI.AgentSession? currentThread = await agentExecutionService.ExecuteAgentWithStreamingAsync(
					sessionId,
					assistantMessageId,
					message,
					"CHAT",
					pinnedMapsReferences,
					existingThread,
					linkedCts.Token);

				// Errors inside the save are logged and swallowed, so a failed thread save does
				// not fail the reply.
				await SaveThreadToSessionAsync(sessionId, currentThread, linkedCts.Token);

				// Completed is recorded only if a non-deleted assistant row with
				// assistantMessageId now exists for this session; otherwise the turn is Failed and
				// no response id is set. CancellationToken.None keeps this check and the finish
				// step from being cut short.
				bool assistantResponseSaved = await _psDatabaseContext.AiSessionMessages.AsNoTracking()
					.AnyAsync(item => item.Id == assistantMessageId &&
						item.SessionId == sessionId &&
						item.Role == AuthorRole.Assistant &&
						item.DeletedOn == null,
						CancellationToken.None);
				await _serviceProvider.GetRequiredService<AiChatActivityService>().FinishAsync(
					sessionId, userDto.Id, assistantMessageId,
					assistantResponseSaved ? AiCallbackStatus.Completed : AiCallbackStatus.Failed,
					assistantResponseSaved ? assistantMessageId : null, CancellationToken.None);
			}
			catch (OperationCanceledException)
			{
				// Cancellation is not treated as an error. The activity is marked Cancelled and
				// the exception is swallowed, so the caller sees a normal return.
				if (activityStarted)
				{
					await _serviceProvider.GetRequiredService<AiChatActivityService>().FinishAsync(
						sessionId, userDto.Id, assistantMessageId, AiCallbackStatus.Cancelled, null, CancellationToken.None);
				}
				_logger.LogInformation("AI generation cancelled for session {SessionId}", sessionId);
			}
			catch (AiAssistantException)
			{
				// Known assistant errors keep their localized message and are rethrown unchanged
				// after the activity is failed.
				if (activityStarted)
				{
					await _serviceProvider.GetRequiredService<AiChatActivityService>().FinishAsync(
						sessionId, userDto.Id, assistantMessageId, AiCallbackStatus.Failed, null, CancellationToken.None);
				}
				throw;
			}
			catch (Exception ex)
			{
				// Any other error fails the activity, is logged and sent to the client as a Failed
				// event, then is rethrown wrapped in the localized CommandProcessingError message.
				if (activityStarted)
				{
					await _serviceProvider.GetRequiredService<AiChatActivityService>().FinishAsync(
						sessionId, userDto.Id, assistantMessageId, AiCallbackStatus.Failed, null, CancellationToken.None);
				}
				_logger.LogError(ex,
					"Error while processing AI assistant command. SessionId: {SessionId}, MessageId: {MessageId}, Error: {ErrorMessage}",
					sessionId, parsedMessageId, ex.Message);
				// An HttpRequestException is shown as a localized unavailable-service text, while
				// any other exception shows its own message.
				string errorMessage = ex is HttpRequestException ? _localizer["ConnectionAiServiceIsUnavailable"] : ex.Message;
				var errorPayload = new AiCallbackSignalRDto(
					parsedMessageId,
					sessionId,
					AiCallbackStatus.Failed,
					MessageUpdateType.Append,
					errorMessage,
					null,
					null,
					AuthorRole.Assistant);
				await _signalRService.SendAiCallbackEvent(errorPayload, ct);
				throw new AiAssistantException(
					_localizer["CommandProcessingError"], ex);
			}
		}

		/// <summary>
		/// Saves (or updates) a user message in the database and notifies the frontend via SignalR, BEFORE the AI agent starts streaming.
		/// This ensures the user message is always persisted even if the AI agent subsequently fails or times out.
		/// </summary>
		public async Task SaveUserMessageAndNotifyAsync(AiCallbackDto payload, Services.Interfaces.Core.Identity.Users.UserDto userDto, IEnumerable<AiAttachedFileDto> attachedFiles, CancellationToken ct)
		{
			// Order matters here. A new session is only added to the change tracker at this point
			// and is written by the SaveChangesAsync inside SaveOrUpdateUserMessageAsync. A
			// session owned by another user, or deleted, throws UnauthorizedAccessException before
			// anything is saved.
			await CreateSessionIfNotExistsAsync(payload.SessionId, userDto.Id, payload.Message, ct);
			await SaveOrUpdateUserMessageAsync(payload.SessionId, payload.Role, payload.MessageId, payload.Message, userDto.Id, attachedFiles, ct);

			// The echo carries the attachment list, so the client gets the file ids and names with
			// the message.
			var aiPayload = new AiCallbackSignalRDto(
				payload.MessageId,
				payload.SessionId,
				AiCallbackStatus.Completed,
				MessageUpdateType.Replace,
				payload.Message,
				attachedFiles,
				null,
				payload.Role);
			await _signalRService.SendAiCallbackEvent(aiPayload, ct);
		}

		/// <summary>Returns user's AI sessions ordered by sort order, then by latest activity</summary>
		public async Task<List<AiSessionShortDto>> GetSessionsAsync(Services.Interfaces.Core.Identity.Users.UserDto user, CancellationToken ct)
		{
			// Sorting runs in the database. A null SortOrder becomes int.MaxValue, so sessions
			// with a set order come first: orders 2, null and 1 sort as 1, 2, null. Ties fall back
			// to the latest user or assistant message time, or to CreatedOn when a session has
			// none.
			return (await _psDatabaseContext.AiSessions
				.AsNoTracking()
				.Where(session => session.CreatedBy == user.Id && session.DeletedOn == null)
				.OrderBy(session => session.SortOrder ?? int.MaxValue)
				.ThenByDescending(session => session.Messages
					.Where(message => message.Role == AuthorRole.User || message.Role == AuthorRole.Assistant)
					.Max(message => (DateTime?)message.CreatedOn) ?? session.CreatedOn)
				.Select(session => new
				{
					Session = session,
					LastMessageOn = session.Messages
						.Where(message => message.Role == AuthorRole.User || message.Role == AuthorRole.Assistant)
						.Max(message => (DateTime?)message.CreatedOn) ?? session.CreatedOn,
					MessageCount = session.Messages.Count(message =>
						message.Role == AuthorRole.User || message.Role == AuthorRole.Assistant)
				})
				.ToListAsync(ct))
				.Select(item =>
				{
					// The activity snapshot is computed in memory after ToListAsync, so it is not
					// part of the SQL query.
					AiChatActivityDto activity = AiChatActivityService.Snapshot(item.Session);
					return new AiSessionShortDto(
						item.Session.Id,
						item.Session.Name,
						item.Session.IsPinned,
						item.LastMessageOn,
						item.MessageCount,
						activity.Status,
						activity.HasUnreadMessages,
						activity.ActivityVersion,
						activity.RequestId,
						activity.ResponseId);
				})
				.ToList();
		}

		/// <summary>
		/// Delegates to the activity service with the caller's id and the response id; this class
		/// adds no checks of its own.
		/// </summary>
		public Task<AiChatActivityDto> MarkReadAsync(Guid sessionId, Guid responseId,
			Services.Interfaces.Core.Identity.Users.UserDto user, CancellationToken ct)
			=> _serviceProvider.GetRequiredService<AiChatActivityService>().MarkReadAsync(sessionId, user.Id, responseId, ct);

		/// <summary>Renames an AI chat session</summary>
		public async Task RenameSessionAsync(Guid sessionId, Services.Interfaces.Core.Identity.Users.UserDto user, string newName, CancellationToken ct)
		{
			AiSession? session = await _psDatabaseContext.AiSessions
				.Include(s => s.Messages.OrderByDescending(m => m.CreatedOn))
				.FirstOrDefaultAsync(s => s.Id == sessionId && s.CreatedBy == user.Id, ct);

			// A missing session and one owned by another user give the same SessionNotFound error.
			if (session is null)
				throw new AiAssistantException(_localizer["SessionNotFound", sessionId]);

			// Whitespace-only names are rejected. A valid name is trimmed, so "  Plan  " is stored
			// as "Plan".
			if (string.IsNullOrWhiteSpace(newName))
				throw new AiAssistantException(_localizer["SessionNameEmpty"]);

			session.Name = newName.Trim();
			session.LastModifiedBy = user.Id;
			session.LastModifiedOn = _dateTimeProvider.UtcNow;
			await _psDatabaseContext.SaveChangesAsync(ct);
		}

		/// <summary>Deletes an AI chat session (soft delete: sets DeletedBy/DeletedOn)</summary>
		public async Task DeleteSessionAsync(Guid sessionId, Services.Interfaces.Core.Identity.Users.UserDto user, CancellationToken ct)
		{
			AiSession? session = await _psDatabaseContext.AiSessions
				.FirstOrDefaultAsync(s => s.Id == sessionId && s.CreatedBy == user.Id, ct);

			// A session owned by another user gives the same SessionNotFound error as a missing
			// one.
			if (session is null)
				throw new AiAssistantException(_localizer["SessionNotFound", sessionId]);

			// Soft-delete: marks entities as deleted instead of physically removing them from DB
			session.DeletedBy = user.Id;
			// Only the session row is changed; its message rows are not touched here.
			session.DeletedOn = _dateTimeProvider.UtcNow;
			await _psDatabaseContext.SaveChangesAsync(ct);
		}

		/// <summary>Selects a specific message in a branch for an AI chat session</summary>
		public async Task SelectBranchAsync(Guid sessionId, Guid messageId, Services.Interfaces.Core.Identity.Users.UserDto user, CancellationToken ct)
		{
			// Branch selection is carried out by AiConversationService, which receives the
			// caller's id along with the session and message ids.
			Conversations.AiConversationService conversationService = _serviceProvider.GetRequiredService<Conversations.AiConversationService>();

			await conversationService.SelectBranchAsync(sessionId, messageId, user.Id, ct);
		}

		/// <summary>Moves a chat session up or down in the list</summary>
		public async Task MoveSessionAsync(Guid sessionId, int direction, Services.Interfaces.Core.Identity.Users.UserDto user, CancellationToken ct)
		{
			Conversations.AiConversationService conversationService = _serviceProvider.GetRequiredService<Conversations.AiConversationService>();
			// How direction is interpreted is left to AiConversationService.MoveAsync.
			await conversationService.MoveAsync(sessionId, direction, user.Id, ct);
		}

		public async Task PinSessionAsync(Guid sessionId, Services.Interfaces.Core.Identity.Users.UserDto user, CancellationToken ct)
		{
			AiSession? session = await _psDatabaseContext.AiSessions
				.FirstOrDefaultAsync(s => s.Id == sessionId && s.CreatedBy == user.Id, ct);

			if (session is null)
				throw new AiAssistantException(_localizer["SessionNotFound", sessionId]);

			// Pinning an already pinned session overwrites PinnedOn with the current time.
			session.IsPinned = true;
			session.PinnedOn = _dateTimeProvider.UtcNow;
			session.LastModifiedBy = user.Id;
			session.LastModifiedOn = _dateTimeProvider.UtcNow;
			await _psDatabaseContext.SaveChangesAsync(ct);
		}

		public async Task UnpinSessionAsync(Guid sessionId, Services.Interfaces.Core.Identity.Users.UserDto user, CancellationToken ct)
		{
			AiSession? session = await _psDatabaseContext.AiSessions
				.FirstOrDefaultAsync(s => s.Id == sessionId && s.CreatedBy == user.Id, ct);

			if (session is null)
				throw new AiAssistantException(_localizer["SessionNotFound", sessionId]);

			// Clears both the flag and its time, and still updates the modification fields if the
			// session was not pinned.
			session.IsPinned = false;
			session.PinnedOn = null;
			session.LastModifiedBy = user.Id;
			session.LastModifiedOn = _dateTimeProvider.UtcNow;
			await _psDatabaseContext.SaveChangesAsync(ct);
		}

		/// <inheritdoc/>
		public async Task<SpaceShortDto> CreateSpaceFromAiMessageAsync(Guid sessionId, Services.Interfaces.Core.Identity.Users.UserDto user, CancellationToken ct)
		{
			// Picks the newest assistant message in the caller's session that contains a code
			// fence of three backticks. Messages without a fence are skipped.
			AiSessionMessage? lastAi = await _psDatabaseContext.AiSessionMessages
				.Where(sm => sm.SessionId == sessionId && sm.Session.CreatedBy == user.Id &&
					sm.Role == AuthorRole.Assistant && sm.Message.Contains("```"))
				.OrderByDescending(x => x.CreatedOn)
				.FirstOrDefaultAsync();

			if (lastAi is null || string.IsNullOrWhiteSpace(lastAi.Message))
				throw new AiAssistantException(_localizer["NoAiMessagesForSession", sessionId]);

			// A fenced message with no parseable tree gives the same NoAiMessagesForSession error
			// as having no message at all.
			AiTreeDto? aiTree = await ExtractTreeFromMessageAsync(lastAi.Message, ct);
			if (aiTree is null)
				throw new AiAssistantException(_localizer["NoAiMessagesForSession", sessionId]);

			(Guid spaceId, string spaceName) = await _processMapAiService.CreateSpaceAsync(aiTree, user, ct);
			return new SpaceShortDto(spaceId, spaceName);
		}

		#endregion

		#region Private methods

		/// <summary>Creates chat client from settings: ChatAiSettings + Type==BeldaVio; BindingSecret holds the service URL</summary>
		private async Task<BELDAVIORestClient> CreateGptClientAsync()
		{
			ChatAiSettings settings = await _settingsService.GetChatAiSettings();
			ChatAiSetting? gptSetting = settings.Settings.FirstOrDefault(x => x.Type == AiModelType.BeldaVio);
			if (!settings.Enabled || gptSetting is null || !gptSetting.Enabled)
				throw new AiAssistantException(_localizer["AiAccessError"]);

			string apiKey = _credentialsService.DecryptCredential(gptSetting.BindingSecret).Trim();
			return new BELDAVIORestClient(apiKey, 100000);
		}

		/// <summary>Creates a new AI chat session</summary>
		private async Task<AiSession?> CreateSessionIfNotExistsAsync(Guid sessionId, Guid userId,
			string message, CancellationToken ct)
		{
			// The lookup has no owner filter, so a row owned by someone else is found and refused
			// instead of being created again under the same id.
			AiSession? existingSession = await _psDatabaseContext.AiSessions
				.FirstOrDefaultAsync(s => s.Id == sessionId, ct);
			if (existingSession is not null &&
				(existingSession.CreatedBy != userId || existingSession.DeletedOn.HasValue))
				throw new UnauthorizedAccessException("The AI session is unavailable.");

			if (existingSession is null)
			{
				DateTime currentTime = _dateTimeProvider.UtcNow;
				// The first message text becomes the session name until RenameSessionAsync changes
				// it.
				var session = new AiSession
				{
					Id = sessionId,
					Name = message,
					Status = AiCallbackStatus.New,
					CreatedBy = userId,
					CreatedOn = currentTime
				};
				// The new session is only added to the change tracker here; the caller's next
				// SaveChangesAsync writes it.
				_psDatabaseContext.AiSessions.Add(session);
				return session;
			}

			// Null means the session already existed. SaveUserMessageAndNotifyAsync ignores the
			// returned value.
			return null;
		}

		/// <summary>Creates or updates a user message in the database</summary>
		private async Task SaveOrUpdateUserMessageAsync(Guid sessionId, AuthorRole role, Guid messageId,
			string message, Guid userId, IEnumerable<AiAttachedFileDto> files, CancellationToken ct)
		{
			DateTime currentTime = _dateTimeProvider.UtcNow;

			// Attachments are matched to StorageFile rows by id. An id with no row is left out of
			// the link without an error.
			List<StorageFile> attachedFiles = await _psDatabaseContext.StorageFiles
				.Where(fs => files.Select(x => x.Id).Contains(fs.Id))
				.ToListAsync(ct);

			AiSessionMessage? existingMessage = await _psDatabaseContext.AiSessionMessages
				.FirstOrDefaultAsync(x => x.Id == messageId && x.SessionId == sessionId, CancellationToken.None);

			// A new id inserts the message with its files. CreatedBy is set only when the role is
			// User.
			if (existingMessage is null)
			{
				var userMessage = new AiSessionMessage
				{
					Id = messageId,
					Message = message ?? string.Empty,
					SessionId = sessionId,
					Role = role,
					AttachedFiles = attachedFiles,
					CreatedBy = role == AuthorRole.User ? userId : null,
					CreatedOn = currentTime
				};
				_psDatabaseContext.AiSessionMessages.Add(userMessage);
			}
			else
			{
				// An existing message with the same id and session gets only its text and
				// LastModifiedOn replaced; its attachments are not changed.
				existingMessage.Message = message;
				existingMessage.LastModifiedOn = currentTime;
				_psDatabaseContext.AiSessionMessages.Update(existingMessage);
			}

			await _psDatabaseContext.SaveChangesAsync(ct);
		}

		/// <summary>Creates or updates an AI message in the database</summary>
		/// <remarks>
		/// Append: if there is no message with current messageId, creates a new one with that id, otherwise continues appending to it.
		/// Replace: with a messageId, replaces the text of that message (or creates it); without one, removes all messages of SessionId with Role == AuthorRole.Assistant, then creates a new one with a new MessageId.
		/// </remarks>
		private async Task SaveOrUpdateAiMessageAsync(Guid sessionId, string message, MessageUpdateType stage,
			Guid? messageId, CancellationToken ct)
		{
			if (string.IsNullOrWhiteSpace(message))
				return;

			DateTime currentTime = _dateTimeProvider.UtcNow;

			switch (stage)
			{
				case MessageUpdateType.Append:
					if (messageId.HasValue)
					{
						// Update existing or create new with specified id, then continue appending to it
						AiSessionMessage? messageWithId = await _psDatabaseContext.AiSessionMessages
							.FirstOrDefaultAsync(m => m.Id == messageId.Value && m.SessionId == sessionId, ct);
						if (messageWithId is not null)
						{
							messageWithId.Message += message;
							messageWithId.LastModifiedBy = null;
							messageWithId.LastModifiedOn = currentTime;
						}
						else
						{
							var aiMessageWithId = new AiSessionMessage
							{
								Id = messageId.Value,
								Message = message,
								SessionId = sessionId,
								Role = AuthorRole.Assistant,
								CreatedOn = currentTime,
								LastModifiedOn = currentTime
							};
							_psDatabaseContext.AiSessionMessages.Add(aiMessageWithId);
						}
					}
					else
					{
						var aiMessageWithId = new AiSessionMessage
						{
							Id = Guid.NewGuid(),
							Message = message,
							SessionId = sessionId,
							Role = AuthorRole.Assistant,
							CreatedOn = currentTime,
							LastModifiedOn = currentTime
						};
						_psDatabaseContext.AiSessionMessages.Add(aiMessageWithId);
					}
					break;

				case MessageUpdateType.Replace:
					if (messageId.HasValue)
					{
						AiSessionMessage? existingRebuilt = await _psDatabaseContext.AiSessionMessages
							.FirstOrDefaultAsync(m => m.Id == messageId.Value && m.SessionId == sessionId, ct);
						if (existingRebuilt is not null)
						{
							existingRebuilt.Message = message;
							existingRebuilt.LastModifiedOn = currentTime;
						}
						else
						{
							var rebuiltMessage = new AiSessionMessage
							{
								Id = messageId.Value,
								Message = message,
								SessionId = sessionId,
								Role = AuthorRole.Assistant,
								CreatedOn = currentTime,
								LastModifiedOn = currentTime
							};
							_psDatabaseContext.AiSessionMessages.Add(rebuiltMessage);
						}
					}
					else
					{
						List<AiSessionMessage> existingAiMessages = await _psDatabaseContext.AiSessionMessages
							.Where(m => m.SessionId == sessionId && m.Role == AuthorRole.Assistant)
							.ToListAsync(ct);
						_psDatabaseContext.AiSessionMessages.RemoveRange(existingAiMessages);
						var rebuiltMessage = new AiSessionMessage
						{
							Id = Guid.NewGuid(),
							Message = message,
							SessionId = sessionId,
							Role = AuthorRole.Assistant,
							CreatedOn = currentTime,
							LastModifiedOn = currentTime
						};
						_psDatabaseContext.AiSessionMessages.Add(rebuiltMessage);
					}
					break;
			}

			await _psDatabaseContext.SaveChangesAsync(ct);
		}

		/// <summary>Extracts the last process tree contained in an AI message</summary>
		private async Task<AiTreeDto?> ExtractTreeFromMessageAsync(string message, CancellationToken ct)
		{
			// Every tree segment is collected in order and the last one wins. A message with two
			// tree blocks returns the second, and one with none returns null.
			var trees = new List<AiTreeDto>(4);
			await foreach (IMessageSegment segment in _messageParser.ParseAsync(message, ct))
			{
				switch (segment)
				{
					case TreeSegment ts:
						trees.Add(ts.Dto);
						break;
				}
			}
			return trees.LastOrDefault();
		}

		/// <summary>Loads AgentSession from session database and deserializes it</summary>
		private async Task<Microsoft.Agents.AI.AgentSession?> LoadThreadFromSessionAsync(Guid sessionId, CancellationToken ct)
		{
			try
			{
				// Read without tracking because the row only supplies the stored thread text.
				var session = await _psDatabaseContext.AiSessions
					.AsNoTracking()
					.FirstOrDefaultAsync(s => s.Id == sessionId, ct);

				// A missing session or an empty SerializedThread is the normal first-turn case and
				// returns null.
				if (session is null || string.IsNullOrWhiteSpace(session.SerializedThread))
				{
					_logger.LogDebug("No existing session found for {SessionId}, will create new", sessionId);
					return null;
				}

				// Create agent instance for deserialization
				UniversalWelveLiaAgent? agent = 
					await _aiServiceFactory.CreateUniversalAgentAsync(ct);

				// The agent is built only so it can be passed to DeserializeSessionAsync. If it or
				// the session service cannot be created, null is returned and the turn starts
				// without history.
				if (agent is null)
				{
					_logger.LogWarning("Failed to create agent for session deserialization, will create new session");
					return null;
				}

				// Create AgentSessionService for deserialization
				IAgentSessionService? agentSessionService = 
					await _aiServiceFactory.CreateAgentSessionServiceAsync(ct);

				if (agentSessionService is null)
				{
					_logger.LogWarning("Failed to create AgentSessionService, will create new session");
					return null;
				}

				// Deserialize the session
				Microsoft.Agents.AI.AgentSession session_deserialized = await agentSessionService.DeserializeSessionAsync(
					session.SerializedThread,
					agent,
					ct);
				
				_logger.LogInformation("Session loaded for {SessionId}", sessionId);
				return session_deserialized;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Failed to load session for {SessionId}, will create new", sessionId);
				// Don't rethrow - if we can't load the session, we'll just create a new one
				return null;
			}
		}

		/// <summary>Serializes AgentSession and saves to session database</summary>
		private async Task SaveThreadToSessionAsync(Guid sessionId, Microsoft.Agents.AI.AgentSession thread, CancellationToken ct)
		{
			try
			{
				// A tracked query, because SerializedThread and LastModifiedOn are written back
				// through SaveChangesAsync.
				var session = await _psDatabaseContext.AiSessions
					.FirstOrDefaultAsync(s => s.Id == sessionId, ct);

				if (session is null)
				{
					_logger.LogWarning("Session {SessionId} not found, cannot save thread", sessionId);
					return;
				}

				// Create agent instance for serialization
				UniversalWelveLiaAgent? agent = 
					await _aiServiceFactory.CreateUniversalAgentAsync(ct);

				// Without an agent or session service the thread is not stored, and the session
				// keeps its previous SerializedThread.
				if (agent is null)
				{
					_logger.LogWarning("Failed to create agent for session serialization");
					return;
				}

				// Create AgentSessionService for serialization
				IAgentSessionService? agentSessionService = 
					await _aiServiceFactory.CreateAgentSessionServiceAsync(ct);

				if (agentSessionService is null)
				{
					_logger.LogWarning("Failed to create AgentSessionService for session serialization");
					return;
				}

				// Serialize the session
				string serializedThread = await agentSessionService.SerializeSessionAsync(thread, agent, ct);
				
				// The new string replaces the whole previous thread each turn.
				session.SerializedThread = serializedThread;
				session.LastModifiedOn = _dateTimeProvider.UtcNow;
				
				await _psDatabaseContext.SaveChangesAsync(ct);
				
				_logger.LogInformation(
					"Session saved for {SessionId}, serialized length: {Length}", 
					sessionId,
					serializedThread.Length);
			}
			catch (Exception ex)
			{
				// This catch takes every exception, so a cancellation raised while saving is also
				// logged here and does not reach ProcessUserMessageAsync.
				_logger.LogError(ex, "Failed to save session for {SessionId}", sessionId);
				// Don't rethrow - saving session is not critical for immediate response
			}
		}

		public void CancelGeneration(Guid sessionId)
		{
			// Keyed by session id, the same key ProcessUserMessageAsync passes to Begin.
			_generationCancellation.Cancel(sessionId);
		}

		/// <summary>Searches across all AI chat session messages for the given query</summary>
		public async Task<List<ChatSearchResultDto>> SearchMessagesAsync(string query, int limit,
			Services.Interfaces.Core.Identity.Users.UserDto user, CancellationToken ct)
		{
			// A query shorter than two characters returns an empty list without a database call,
			// so "a" gives no results.
			if (string.IsNullOrWhiteSpace(query) || query.Length < 2)
				return [];

			// The limit is forced into the range 1 to 100, so 0 becomes 1 and 500 becomes 100.
			int take = Math.Clamp(limit, 1, 100);

			// Backslash is escaped first so that the backslashes added for % and _ are not doubled
			// again. For example, 50%_off becomes 50\%\_off and the pattern becomes %50\%\_off%,
			// which matches those characters literally.
			string escaped = query.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
			string searchPattern = $"%{escaped}%";

			// ILike makes the match case-insensitive. The result is the newest matching user or
			// assistant messages across all of the caller's sessions.
			var q = _psDatabaseContext.AiSessionMessages
				.Where(m =>
					m.Session.CreatedBy == user.Id &&
					(m.Role == AuthorRole.User || m.Role == AuthorRole.Assistant) &&
					EF.Functions.ILike(m.Message, searchPattern))
				.OrderByDescending(m => m.CreatedOn)
				.Take(take);

			// Snippets are cut in the query to the first 150 characters, and shorter messages are
			// returned whole.
			return await q.Select(m => new ChatSearchResultDto(
				m.SessionId,
				m.Session.Name,
				m.Message.Length > 150 ? m.Message.Substring(0, 150) : m.Message,
				m.CreatedOn
			)).ToListAsync(ct);
		}

		#endregion
	}
}
