/*
 * Moves audit records older than a configured storage period out of the audit database and into
 * password-protected zip archives, and later deletes the records that were archived. Archive
 * computes a cutoff time from the per-log-type settings, loads the records at or before it, writes
 * them as JSON into a zip whose SHA-256 hash is stored on a new AuditArchive row, and notifies
 * permitted users. RemoveArchivedRecords rebuilds the cutoff from that row's DateStamp and deletes
 * the matching records. Each step writes a security log entry, and failures also notify the
 * initiating user.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using WelveLia.Application.DTOs.Core.Permission;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Security;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.Core.Audit.Entities;
using WelveLia.Domain.Core.Audit.Enums;
using WelveLia.Domain.Core.Settings.Enums;
using WelveLia.Helpers;
using WelveLia.HangfireAddons;
using WelveLia.InputModels;
using WelveLia.Models.Audit;
using WelveLia.Models.Enums;
using WelveLia.SerializationTypes;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Audit;
using WelveLia.Services.Interfaces.Core.Licensing;
using WelveLia.Shared.Constants;
using WelveLia.Infrastructure.Persistence.Context;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelveLia.Services.Audit;

/// <summary>
/// Scoped service. All database work goes through the single injected AuditDbContext, so the
/// tracked archive row and the removed records are saved by the same context.
/// </summary>
public class AuditArchivingService(
	ISecurityAuditService securityAuditService,
	AuditDbContext auditDbContext,
	IHostEnvironment hostEnvironment,
	ISettingsService settingsService,
	INotificationService notificationService,
	IStringLocalizer<SharedResource> localizer,
	ILicenseConfigProvider licenseConfigProvider,
	IAccessEvaluationService accessEvaluationService) : IAuditArchivingService, IScopedService
{
	/// <summary>
	/// Deletes the records covered by an existing archive. An unknown archive id is logged and
	/// ignored. Failures inside the try are logged and reported to the initiator, then swallowed
	/// rather than rethrown.
	/// </summary>
	[SkipConcurrentExecution(60)]
	public async Task RemoveArchivedRecords(Guid initiatorId, Guid auditArchiveId, CancellationToken cancelToken)
	{
		var archive = await auditDbContext.AuditArchives
			.SingleOrDefaultAsync(archive =>
				archive.Id == auditArchiveId, cancelToken);

		// A missing archive has no log type to report, so only the id goes into the error entry
		// and no notification is sent.
		if (archive == null)
		{
			await securityAuditService.LogError(
				new SecurityLogArguments<SecurityLoggableAction>
				{
					Action = SecurityLoggableAction.AuditLogArchivation,
					ActionResult = AuditOperationResult.Failed,
					Subject = AuditSubject.System,
					Resource = nameof(AuditArchive),
					ResourceId = auditArchiveId.ToString(),
					Message = "The specified audit archive does not exist."
				}, cancelToken);
			return;
		}

		// This runs outside the try, so an unrecognised stored LogType throws straight to the
		// caller without a failure notification.
		var logType = GetAuditLogType(archive.LogType);
		try
		{
			// Uses the archive's DateStamp rather than the current time, so the cutoff is measured
			// from when the archive was written and not from when deletion runs.
			var archivingThreshold = await GetArchivingThreshold(logType, archive.DateStamp, cancelToken);
			var recordsForDelete = await GetRecords(initiatorId, logType, archivingThreshold, cancelToken);

			// GetRecords has already logged and notified the initiator when nothing matched, so
			// this returns silently.
			if (recordsForDelete.Count <= 0)
			{
				return;
			}

			// The records were read with AsNoTracking. RemoveRange attaches them as Deleted, so
			// SaveChangesAsync issues the deletes without reloading them.
			auditDbContext.RemoveRange(recordsForDelete);
			await auditDbContext.SaveChangesAsync(cancelToken);
		}
		catch (Exception exception)
		{
			await securityAuditService.LogError(
				new SecurityLogArguments<SecurityLoggableAction>
				{
					Action = SecurityLoggableAction.AuditLogArchivation,
					ActionResult = AuditOperationResult.Failed,
					Subject = AuditSubject.System,
					Resource = nameof(AuditArchive),
					ResourceId = archive.Id.ToString(),
					Payload = new { archive.LogType },
					Message = exception.Message
				}, cancelToken);

			// The failure message goes only to the initiator, while success messages go to every
			// user holding the archive permission.
			await notificationService.AddNotification(new NotificationCreateRequest
			{
				Identificator = archive.Id,
				Type = NotificationType.AuditFailure,
				ToUsers = [initiatorId],
				Description = localizer["ArchivingFailure", localizer[logType.ToString()]]
			});
			return;
		}

		await securityAuditService.LogInfo(
			new SecurityLogArguments<SecurityLoggableAction>
			{
				Action = SecurityLoggableAction.AuditLogArchivation,
				ActionResult = AuditOperationResult.Success,
				Subject = AuditSubject.System,
				Resource = nameof(AuditArchive),
				ResourceId = archive.Id.ToString(),
				Payload = new { archive.LogType },
				Message = "Archived records successfully removed."
			}, cancelToken);

		// Recipients are looked up only after the delete has been saved, so a failed lookup here
		// leaves the records removed.
		var notificationRecipients = await GetNotificationRecipients(cancelToken);
		await notificationService.AddNotification(new NotificationCreateRequest
		{
			Identificator = archive.Id,
			Type = NotificationType.AuditSuccess,
			ToUsers = notificationRecipients,
			Description = localizer["ArchivedRecordsRemoved", localizer[logType.ToString()]]
		});
	}

	/// <summary>
	/// Creates one archive for a log type with the current UTC time as the reference. The start log
	/// and start notification are sent before the try, so a failure there throws without the
	/// failure notification. Failures inside the try are logged, reported to the initiator and then
	/// rethrown.
	/// </summary>
	[SkipConcurrentExecution(60)]
	public async Task Archive(Guid initiatorId, AuditLogType auditLogType, CancellationToken cancelToken)
	{
		await securityAuditService.LogInfo(
			new SecurityLogArguments<SecurityLoggableAction>
			{
				Action = SecurityLoggableAction.AuditLogArchivation,
				ActionResult = AuditOperationResult.Success,
				Subject = AuditSubject.System,
				Resource = nameof(AuditArchive),
				Payload = new { LogType = auditLogType.ToString(), InitiatorId = initiatorId.ToString() },
				Message = "Audit log archiving started."
			}, cancelToken);

		// The same recipient list is reused for the completion notification, avoiding a second
		// permission lookup.
		var recipients = await GetNotificationRecipients(cancelToken);
		await notificationService.AddNotification(new NotificationCreateRequest
		{
			Type = NotificationType.AuditInfo,
			ToUsers = recipients,
			Description = localizer["ArchivingStarted", localizer[auditLogType.ToString()]]
		});

		try
		{
			var archivingThreshold = await GetArchivingThreshold(auditLogType,
												DateTime.UtcNow, cancelToken);
			var records = await GetRecords(initiatorId, auditLogType, archivingThreshold, cancelToken);
			// An empty result ends the run with no file and no AuditArchive row. GetRecords has
			// already told the initiator.
			if (records.Count == 0)
			{
				return;
			}

			// The zip is written to disk before the row is saved. If SaveChangesAsync fails, the
			// file stays on disk with no row pointing to it.
			var auditArchive = await CreateArchive(auditLogType, records, cancelToken);
			await auditDbContext.AuditArchives.AddAsync(auditArchive, cancelToken);
			await auditDbContext.SaveChangesAsync(cancelToken);

			await securityAuditService.LogInfo(
				new SecurityLogArguments<SecurityLoggableAction>
				{
					Action = SecurityLoggableAction.AuditLogArchivation,
					ActionResult = AuditOperationResult.Success,
					Subject = AuditSubject.System,
					Resource = nameof(AuditArchive),
					ResourceId = auditArchive.Id.ToString(),
					Payload = new { LogType = auditArchive.LogType, InitiatorId = initiatorId.ToString() },
					Message = "Audit log successfully archived."
				}, cancelToken);

			// The stored hex hash is passed into the message so recipients can check the file
			// against it.
			await notificationService.AddNotification(new NotificationCreateRequest
			{
				Identificator = auditArchive.Id,
				Type = NotificationType.AuditLogArchived,
				ToUsers = recipients,
				Description = localizer["ArchivingCompleted", localizer[auditLogType.ToString()], auditArchive.Hash]
			});
		}
		catch (Exception exception)
		{
			await securityAuditService.LogError(
				new SecurityLogArguments<SecurityLoggableAction>
				{
					Action = SecurityLoggableAction.AuditLogArchivation,
					ActionResult = AuditOperationResult.Failed,
					Subject = AuditSubject.System,
					Resource = nameof(AuditArchive),
					Payload = new { LogType = auditLogType.ToString(), InitiatorId = initiatorId.ToString() },
					Message = exception.Message
				}, cancelToken);

			// The notification carries no Identificator because an archive id may not exist yet at
			// the point of failure.
			await notificationService.AddNotification(new NotificationCreateRequest
			{
				Type = NotificationType.AuditFailure,
				ToUsers = [initiatorId],
				Description = localizer["ArchivingFailed", localizer[auditLogType.ToString()]]
			});
			// The exception is rethrown, unlike in RemoveArchivedRecords, so the caller sees the
			// failure.
			throw;
		}
	}

	public async Task<AuditArchive?> GetAuditArchive(Guid auditArchiveId, CancellationToken cancelToken)
	{
		var auditArchive = await auditDbContext.AuditArchives
			.SingleOrDefaultAsync(archive => archive.Id == auditArchiveId, cancelToken);
		return auditArchive;
	}

	/// <summary>
	/// Cheap existence check on the same query as GetRecords. It uses AnyAsync and, unlike
	/// GetRecords, neither logs nor notifies when nothing is found.
	/// </summary>
	public async Task<bool> HasRecordsForArchiving(AuditLogType auditLogType, DateTime targetDate, CancellationToken cancelToken)
	{
		var archivingThreshold = await GetArchivingThreshold(auditLogType, targetDate, cancelToken);
		return await GetRecordsQuery(auditLogType, archivingThreshold)
			.AnyAsync(cancelToken);
	}

	/// <summary>
	/// Produces names like ARCHIVED_AUDIT_&lt;type description&gt;_dd_MM_yyyy. Two runs for the
	/// same type on the same UTC day give the same name, so CreateArchive appends a unique suffix.
	/// </summary>
	private static string GetFileName(AuditLogType auditLogType, DateTime archivingDate)
	{
		const char delimeter = '_';
		string[] components =
		[
			"ARCHIVED_AUDIT",
			NamingHelper.GetEnumDescriptionOrName(auditLogType),
			archivingDate.ToString("dd_MM_yyyy")
		];
		return string.Join(delimeter, components);
	}

	/// <summary>
	/// Maps the text stored in AuditArchive.LogType back to the enum. Any other string throws
	/// ArgumentOutOfRangeException.
	/// </summary>
	private static AuditLogType GetAuditLogType(string from)
		=> from switch
		{
			"SESSIONS_LOG" => AuditLogType.SessionsLog,
			"SECURITY_LOG" => AuditLogType.SecurityLog,
			"EVENTS_LOG" => AuditLogType.EventsLog,
			"API_CALLS_LOG" => AuditLogType.ApiCallsLog,
			_ => throw new ArgumentOutOfRangeException(nameof(from))
		};

	/// <summary>
	/// Cutoff equals reference date minus storage period. For example, a storagePeriod of 120 gives
	/// a cutoff 120 days before the reference date, and records stamped at or before it qualify.
	/// </summary>
	private async Task<DateTime> GetArchivingThreshold(
		AuditLogType logType,
		DateTime archivingDate,
		CancellationToken cancelToken)
	{
		var storagePeriod = await GetStoragePeriod(logType, cancelToken);
		var archivingThreshold = archivingDate - storagePeriod;
		return archivingThreshold;
	}

	/// <summary>
	/// Finds users granted the archive-audit-log execute permission and converts each returned id
	/// to a Guid for the notification request.
	/// </summary>
	private async Task<ICollection<Guid>> GetNotificationRecipients(CancellationToken cancelToken)
	{
		var permissionKeys = PermissionKeys.Create([PermissionKeysHelper.GenerateKey(AccessRulesConstants.PermissionsKeys
			.ModuleAdminSubModulesLogsFunctionArchiveAuditLogExecuteKey)]);

		var permittedUsers = await accessEvaluationService.GetPermittedUsersAsync(permissionKeys, cancelToken);
		var notificationRecipients =
			permittedUsers.Select(userId => new Guid(userId)).ToList();

		return notificationRecipients;
	}

	/// <summary>
	/// Streams the records through a zip writer into a SHA-256 CryptoStream and then into the file.
	/// The hash therefore covers the exact zip bytes stored on disk. The zip entry is protected
	/// with the license UID as its password.
	/// </summary>
	private async Task<AuditArchive> CreateArchive(AuditLogType logType, ICollection<object> records,
		CancellationToken cancelToken)
	{
		using var hashAlgorithm = SHA256.Create();

		var fileName = GetFileName(logType, DateTime.UtcNow);
		var archivingPassword = licenseConfigProvider.GetLicenseUid();
		var archiveFolder = Path.Combine(hostEnvironment.ContentRootPath, "audit-log-archives");
		// The random Guid suffix keeps two runs on the same day from overwriting each other, since
		// GetFileName only goes down to the day.
		var archivePath = Path.Combine(archiveFolder, $"{fileName}_{Guid.NewGuid():N}.zip");
		try
		{
			Directory.CreateDirectory(archiveFolder);
			await using var archiveFileStream = File.Create(archivePath);
			// The hash is only final once this CryptoStream is disposed and flushes its final
			// block. This is why Hash is read after the block ends.
			await using (var hashingStream = new CryptoStream(
				             archiveFileStream,
				             hashAlgorithm,
				             CryptoStreamMode.Write))
			{
				await using var archiveStream = new ZipOutputStream(hashingStream);
				// Closing the zip stream also closes the CryptoStream and file stream it wraps.
				// The enclosing using statements then dispose streams that are already closed.
				archiveStream.IsStreamOwner = true;
				archiveStream.Password = archivingPassword;
				var entry = new ZipEntry($"{fileName}.json");
				await archiveStream.PutNextEntryAsync(entry, cancelToken);
				await JsonSerializer.SerializeAsync(archiveStream, records, cancellationToken: cancelToken);
				await archiveStream.CloseEntryAsync(cancelToken);
				archiveStream.Close();
			}
		}
		catch
		{
			// Using variables declared in the try are disposed before the catch runs, so the
			// partial file is no longer open when it is deleted.
			if (File.Exists(archivePath))
			{
				File.Delete(archivePath);
			}

			throw;
		}

		// Hash stays null if the final block was never flushed. Throwing here stops a row from
		// being created without a hash.
		if (hashAlgorithm.Hash == null)
		{
			throw new NullReferenceException("Audit log archive hash is null.");
		}

		// DateStamp is taken after the file is written, and RemoveArchivedRecords later uses it as
		// its reference time.
		var auditLogArchive = new AuditArchive
		{
			Path = archivePath,
			DateStamp = DateTime.UtcNow,
			LogType = NamingHelper.GetEnumDescriptionOrName(logType),
			Hash = Convert.ToHexString(hashAlgorithm.Hash)
		};
		return auditLogArchive;
	}

	/// <summary>
	/// Reads the retention period in days for one log type from the AuditArchiving settings. The
	/// settings are looked up by the enum name, not by its description.
	/// </summary>
	private async Task<TimeSpan> GetStoragePeriod(AuditLogType logType, CancellationToken cancelToken)
	{
		var settings = await settingsService.GetSettingsByKeyAsync(SettingsKey.AuditArchiving, cancelToken);
		// A log type with no entry in the settings throws ArgumentException, which stops both
		// archiving and removal.
		if (!settings.Setting.TryGetValue(logType.ToString(), out var exportSetting))
		{
			throw new ArgumentException("No archiving settings were found for the specified log type.");
		}

		// Values under 90 are rejected. For example, "30" throws BusinessValidationException,
		// while "90" gives a 90-day period.
		var days = Convert.ToInt32(exportSetting.Settings["storagePeriod"].Value);
		if (days < 90)
		{
			throw new BusinessValidationException("Archiving period cannot be earlier than 90 days.");
		}

		var storagePeriod = TimeSpan.FromDays(days);
		return storagePeriod;
	}

	private async Task<ICollection<object>> GetRecords(Guid initiatorId,
		AuditLogType logType,
		DateTime archivingThreshold,
		CancellationToken cancelToken)
	{
		// The whole matching set is materialised in memory because it is serialised into a single
		// JSON entry or removed in a single batch.
		var recordsQuery = GetRecordsQuery(logType, archivingThreshold);
		var records = await recordsQuery.ToListAsync(cancelToken);

		// The empty case is handled here for both callers: it is logged with a Failed result and
		// the initiator is notified.
		if (records.Count == 0)
		{
			await securityAuditService.LogInfo(
				new SecurityLogArguments<SecurityLoggableAction>
				{
					Action = SecurityLoggableAction.AuditLogArchivation,
					ActionResult = AuditOperationResult.Failed,
					Subject = AuditSubject.System,
					Resource = nameof(AuditArchive),
					Payload = new { LogType = logType.ToString(), Initiator = initiatorId.ToString() },
					Message = "Archived records were not found."
				}, cancelToken);

			await notificationService.AddNotification(new NotificationCreateRequest
			{
				Type = NotificationType.AuditFailure,
				ToUsers = new[] { initiatorId },
				Description = localizer["RecordsNotFound", localizer[logType.ToString()]]
			});
		}

		return records;
	}

	/// <summary>
	/// Chooses the table for the log type and returns it as IQueryable&lt;object&gt; so that
	/// callers can treat every table alike. A log type with no arm here throws
	/// InvalidEnumArgumentException.
	/// </summary>
	private IQueryable<object> GetRecordsQuery(AuditLogType logType, DateTime archivingThreshold)
	{
		IQueryable<object> recordsQuery = logType switch
		{
			AuditLogType.SessionsLog => GetAuditRecords(archivingThreshold),
			AuditLogType.SecurityLog => GetAuditSecurityRecords(archivingThreshold),
			AuditLogType.ApiCallsLog => GetApiAuditRecords(archivingThreshold),
			_ => throw new InvalidEnumArgumentException()
		};
		return recordsQuery;
	}

	/// <summary>
	/// Each table query is untracked, filters on the inclusive cutoff and sorts by time, so the
	/// archived JSON is in chronological order.
	/// </summary>
	private IQueryable<AuditRecord> GetAuditRecords(DateTime threshold)
		=> auditDbContext.AuditRecords
			.AsNoTracking()
			.Where(record => record.ActionTime <= threshold)
			.OrderBy(record => record.ActionTime);

	private IQueryable<AuditSecurityRecord> GetAuditSecurityRecords(DateTime threshold)
		=> auditDbContext.SecurityRecords
			.AsNoTracking()
			.Where(record => record.TimeStamp <= threshold)
			.OrderBy(record => record.TimeStamp);

	private IQueryable<ApiAuditRecord> GetApiAuditRecords(DateTime threshold)
		=> auditDbContext.ApiAuditRecords
			.AsNoTracking()
			.Where(record => record.ActionTime <= threshold)
			.OrderBy(record => record.ActionTime);
}
