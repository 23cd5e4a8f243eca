/*
 * Manages ingestion jobs for a business process: creating them, accepting pushed event batches,
 * cancelling and deleting them, and bulk-writing events into the ai.IngestionEvents table.
 * CreateJobAsync validates and saves a job, and CreateUploadJobAsync builds on it to attach a
 * spooled file and an initial status. AcceptBatchAsync writes each new batch through
 * WriteEventsBatchAsync, which picks binary COPY on Npgsql or EF AddRange elsewhere, then updates
 * the job's counters and, on the final batch, completes the job and starts Discovery. The delete
 * paths go through CancelAsync before clearing attachment links and removing jobs. Every method
 * shares the one AiDbContext, so its change tracker and connection carry state from call to call.
 */
namespace WelveLia.AI.Services.Ingestion;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Npgsql;
using NpgsqlTypes;
using WelveLia.AI.Models.Audit;
using WelveLia.AI.Models.Discovery;
using WelveLia.AI.Persistence;
using WelveLia.AI.Persistence.Entities;
using WelveLia.AI.Services.Discovery;
using WelveLia.AI.Services.Graph;

/// <inheritdoc />
public sealed class IngestionService : IIngestionService
{
	private readonly AiDbContext _dbContext;
	private readonly IIngestionSecretProtector _secretProtector;
	private readonly IDiscoveryLauncher _discoveryLauncher;
	private readonly ILogger<IngestionService> _logger;
	/// <summary>
	/// Optional; when null, CancelAsync cannot signal a running worker and falls through to the
	/// claimer branch or to setting the status directly.
	/// </summary>
	private readonly IngestionCancellationRegistry? _cancellationRegistry;
	/// <summary>
	/// Optional; when null, a cancelled job's spool file is not deleted, though its SpoolId is
	/// still cleared.
	/// </summary>
	private readonly IEventLogSpool? _spool;
	/// <summary>
	/// Optional; when null, CancelAsync leaves any OCEL events of the cancelled job in place.
	/// </summary>
	private readonly IOcelEventStore? _ocelStore;

	/// <summary>Размер порции записанных событий для отчёта о промежуточном прогрессе ingestion-импорта.</summary>
	private const int ProgressReportRows = 10000;

	/// <summary>Сколько ждать завершения воркера после кооперативной отмены.</summary>
	private static readonly TimeSpan CancelWait = TimeSpan.FromSeconds(30);

	public IngestionService(
		AiDbContext dbContext,
		IIngestionSecretProtector secretProtector,
		IDiscoveryLauncher discoveryLauncher,
		ILogger<IngestionService> logger,
		IngestionCancellationRegistry? cancellationRegistry = null,
		IEventLogSpool? spool = null,
		IOcelEventStore? ocelStore = null)
	{
		_dbContext = dbContext;
		_secretProtector = secretProtector;
		_discoveryLauncher = discoveryLauncher;
		_logger = logger;
		_cancellationRegistry = cancellationRegistry;
		_spool = spool;
		_ocelStore = ocelStore;
	}

	/// <summary>
	/// Only OperatorPush gets a secret: two GUIDs in "N" format concatenated give 64 hex
	/// characters, returned once in plaintext and stored only in protected form. Push jobs also
	/// expire two hours after creation; other sources keep ExpiresAt at default, which
	/// AcceptBatchAsync reads as no expiry.
	/// </summary>
	public async Task<IngestionJobResult> CreateJobAsync(
		CreateIngestionJobRequest request,
		CancellationToken cancellationToken)
	{
		// Validation throws before anything is added to the context, so an invalid request leaves
		// no row behind.
		ValidateRequest(request);

		// Plaintext-секрет генерируется только для OperatorPush: push-клиент подписывает им batch'и.
		// Для FileUpload / PostgresPull секрет не создаётся, EncryptedSecret остаётся пустым.
		var plaintextSecretForOperator = request.Source == IngestionSource.OperatorPush
			? Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N")
			: string.Empty;

		var job = new IngestionJob
		{
			Id = Guid.NewGuid(),
			OperatorConnectionId = request.OperatorConnectionId,
			BusinessProcessId = request.BusinessProcessId,
			ProcessName = request.ProcessName,
			Description = request.Description ?? string.Empty,
			EncryptedSecret = string.IsNullOrEmpty(plaintextSecretForOperator)
				? string.Empty
				: _secretProtector.Protect(plaintextSecretForOperator),
			ExpiresAt = request.Source == IngestionSource.OperatorPush
				? DateTime.UtcNow.AddHours(2)
				: default,
			Status = IngestionStatus.Pending,

			// Source-контекст: источник и метаданные загруженного файла.
			Source = request.Source,
			SourceSystemTag = request.SourceSystemTag,
			UploadedFileName = request.UploadedFileName,
			UploadedByUserId = request.UploadedByUserId,
			ContentHash = request.ContentHash,
		};

		// Saved at once so the returned Id names a persisted row; CreateUploadJobAsync looks the
		// job up again by this Id.
		_dbContext.IngestionJobs.Add(job);
		await _dbContext.SaveChangesAsync(cancellationToken);

		_logger.LogInformation(
			"Ingestion job {JobId} создан: Source={Source} BusinessProcessId={BusinessProcessId} SourceSystemTag={SourceSystemTag} ProcessName={ProcessName}",
			job.Id, job.Source, request.BusinessProcessId, request.SourceSystemTag, request.ProcessName);

		// Plaintext возвращается вызывающему ТОЛЬКО для OperatorPush; для остальных источников — пустая строка.
		return new IngestionJobResult(job.Id, plaintextSecretForOperator);
	}

	/// <summary>
	/// Rules checked in order: non-empty BusinessProcessId, non-blank ProcessName, a
	/// SourceSystemTag of at most 256 characters, then per-source requirements. An enum value
	/// outside the three handled sources throws ArgumentOutOfRangeException.
	/// </summary>
	private static void ValidateRequest(CreateIngestionJobRequest request)
	{
		if (request.BusinessProcessId == Guid.Empty)
		{
			throw new ArgumentException(
				"BusinessProcessId не может быть Guid.Empty",
				nameof(request));
		}

		if (string.IsNullOrWhiteSpace(request.ProcessName))
		{
			throw new ArgumentException("ProcessName обязателен", nameof(request));
		}

		// Runs before the switch, so an oversized tag is rejected even for OperatorPush, where the
		// tag itself is optional.
		ValidateSourceSystemLength(request.SourceSystemTag, nameof(request.SourceSystemTag));

		switch (request.Source)
		{
			case IngestionSource.OperatorPush:
				// Both a missing id and Guid.Empty are rejected.
				if (request.OperatorConnectionId is null || request.OperatorConnectionId == Guid.Empty)
				{
					throw new ArgumentException(
						"OperatorConnectionId обязателен для Source=OperatorPush",
						nameof(request));
				}
				break;
			// ManualUpload and PostgresPull share the same three required fields.
			case IngestionSource.ManualUpload:
			case IngestionSource.PostgresPull:
				// serverSide: SourceSystemTag, UploadedFileName и UploadedByUserId обязательны.
				if (string.IsNullOrWhiteSpace(request.SourceSystemTag))
				{
					throw new ArgumentException(
						$"SourceSystemTag обязателен для Source={request.Source}",
						nameof(request));
				}
				if (string.IsNullOrWhiteSpace(request.UploadedFileName))
				{
					throw new ArgumentException(
						$"UploadedFileName обязателен для Source={request.Source}",
						nameof(request));
				}
				if (request.UploadedByUserId is null || request.UploadedByUserId == Guid.Empty)
				{
					throw new ArgumentException(
						$"UploadedByUserId обязателен для Source={request.Source}",
						nameof(request));
				}
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(request), request.Source, "Неизвестный IngestionSource");
		}
	}

	/// <summary>
	/// A null value passes; 256 characters pass and 257 throw. AcceptBatchAsync also uses this
	/// check on the SourceName from final batch metadata.
	/// </summary>
	private static void ValidateSourceSystemLength(string? value, string parameterName)
	{
		const int maxExcludes = 256;
		if (value is { Length: > maxExcludes })
		{
			throw new ArgumentException(
				$"{parameterName} must not exceed {maxExcludes} characters.",
				parameterName);
		}
	}

	/// <inheritdoc />
	public async Task<Guid> CreateUploadJobAsync(
		CreateIngestionJobRequest request,
		IngestionJobRequest uploadRequest,
		SpoolEntry spool,
		IngestionStatus initialStatus,
		CancellationToken cancellationToken)
	{
		// Checked before CreateJobAsync, so a push request saves no row here and generates no
		// secret.
		if (request.Source == IngestionSource.OperatorPush)
			throw new ArgumentException("Задача загрузки файла не создаётся для OperatorPush", nameof(request));

		// Spool уже на диске: задача только ссылается на него.
		IngestionJobResult created = await CreateJobAsync(request, cancellationToken);

		// FindAsync first consults the change tracker, so in the normal case it returns the
		// instance CreateJobAsync just added to this context.
		IngestionJob? job = await _dbContext.IngestionJobs.FindAsync([created.JobId], cancellationToken)
			?? throw new InvalidOperationException($"IngestionJob {created.JobId} исчез после создания");

		// The job is saved twice: first as Pending with no spool, then with the status the caller
		// chose, the Queued stage, the spool reference and the serialized request.
		job.Status = initialStatus;
		job.Stage = IngestionStage.Queued;
		job.SpoolId = spool.SpoolId;
		job.BytesTotal = spool.Length;
		job.RequestJson = IngestionJobRequest.Serialize(uploadRequest);

		// StartedAt is set only when the job starts out directly in Processing; any other initial
		// status leaves it unset.
		if (initialStatus == IngestionStatus.Processing)
			job.StartedAt = DateTime.UtcNow;

		await _dbContext.SaveChangesAsync(cancellationToken);

		return job.Id;
	}

	/// <summary>
	/// Returns the earliest-created Completed job in the same business process with the same hash,
	/// or null. A null or empty hash returns null without querying, so jobs without a hash never
	/// count as duplicates of one another.
	/// </summary>
	public async Task<Guid?> FindCompletedJobIdByContentHashAsync(
		Guid businessProcessId,
		string contentHash,
		CancellationToken cancellationToken)
	{
		if (string.IsNullOrEmpty(contentHash))
			return null;

		// Только Completed: незавершённый/отменённый прогон не считается «этим файлом уже загружен».
		return await _dbContext.IngestionJobs
			.Where(job => job.BusinessProcessId == businessProcessId
				&& job.ContentHash == contentHash
				&& job.Status == IngestionStatus.Completed)
			.OrderBy(job => job.CreatedAt)
			.Select(job => (Guid?)job.Id)
			.FirstOrDefaultAsync(cancellationToken);
	}

	/// <summary>
	/// Cancels active upload jobs, frees the attachments that point at the jobs, and then deletes
	/// the jobs. Returns the number of jobs deleted. excludeJobId spares one job from both the
	/// cancellation and the deletion.
	/// </summary>
	public async Task<int> DeleteJobsByBusinessProcessAsync(
		Guid businessProcessId,
		CancellationToken cancellationToken,
		Guid? excludeJobId = null)
	{
		// Сначала отменить активные upload-задачи. Ожидание завершения
		// отменённых jobs выполняется внутри CancelAsync.
		await this.CancelActiveUploadJobsAsync(businessProcessId, cancellationToken, excludeJobId);

		// These queries are deferred. The jobIds query is composed into the attachment filter, so
		// a relational provider runs it as a subquery.
		var jobs = this._dbContext.IngestionJobs
			.Where(job => job.BusinessProcessId == businessProcessId
				&& (excludeJobId == null || job.Id != excludeJobId));
		var jobIds = jobs.Select(job => job.Id);
		var attachments = this._dbContext.ChatAttachments
			.Where(attachment => attachment.ConsumedByJobId != null
				&& jobIds.Contains(attachment.ConsumedByJobId.Value));

		// Связанные вложения освобождаются до удаления: сбрасывается лишь ссылка на job,
		// сами вложения остаются.
		if (this._dbContext.Database.IsRelational())
		{
			// ExecuteUpdate and ExecuteDelete run straight against the database and bypass the
			// change tracker, so entities already tracked by this context keep their old values.
			// ConcurrencyVersion is incremented in the same statement that clears the link.
			await attachments.ExecuteUpdateAsync(setters => setters
				.SetProperty(attachment => attachment.ConsumedByJobId, (Guid?)null)
				.SetProperty(attachment => attachment.ConcurrencyVersion,
					attachment => attachment.ConcurrencyVersion + 1), cancellationToken);

			return await jobs.ExecuteDeleteAsync(cancellationToken);
		}

		// Ссылки на задачи сбрасываются и в не-реляционном провайдере; события ingestion
		// удаляются вместе с задачами.
		foreach (var attachment in await attachments.ToListAsync(cancellationToken))
			attachment.ConsumedByJobId = null;

		var jobRows = await jobs.ToListAsync(cancellationToken);
		// The ids are materialised into a list so that Contains runs against an in-memory
		// collection.
		var jobRowIds = jobRows.Select(job => job.Id).ToList();
		var rows = await this._dbContext.IngestionEvents.Where(item => jobRowIds.Contains(item.JobId)).ToListAsync(cancellationToken);
		this._dbContext.IngestionEvents.RemoveRange(rows);
		this._dbContext.IngestionJobs.RemoveRange(jobRows);
		await this._dbContext.SaveChangesAsync(cancellationToken);
		return jobRows.Count;
	}

	/// <summary>
	/// Returns false, and cancels nothing, when the job does not exist or belongs to a different
	/// business process. Otherwise it cancels the job, clears the links from attachments, deletes
	/// the row and returns true.
	/// </summary>
	public async Task<bool> DeleteJobAsync(
		Guid businessProcessId,
		Guid jobId,
		CancellationToken cancellationToken)
	{
		var exists = await this._dbContext.IngestionJobs.AnyAsync(
			job => job.Id == jobId && job.BusinessProcessId == businessProcessId,
			cancellationToken);
		if (!exists)
			return false;

		// Отменить активную задачу (воркер и spool) до удаления, как в пакетном пути.
		await this.CancelAsync(jobId, cancellationToken);

		await this._dbContext.ChatAttachments.Where(attachment => attachment.ConsumedByJobId == jobId)
			.ExecuteUpdateAsync(setters => setters
				.SetProperty(attachment => attachment.ConsumedByJobId, (Guid?)null)
				.SetProperty(attachment => attachment.ConcurrencyVersion,
					attachment => attachment.ConcurrencyVersion + 1), cancellationToken);
		await this._dbContext.IngestionJobs
			.Where(job => job.Id == jobId && job.BusinessProcessId == businessProcessId)
			.ExecuteDeleteAsync(cancellationToken);
		return true;
	}

	/// <summary>
	/// Checks run in this order: cancelled, then expired, then sequence, and each returns a
	/// rejection without writing anything. The first BatchResult flag is set only for a stored
	/// batch. Example: with LastBatchSeq 5, batches 5 and 3 are rejected through the second flag,
	/// while 7 is accepted, because gaps are not checked.
	/// </summary>
	public async Task<BatchResult> AcceptBatchAsync(
		Guid jobId,
		int batchSeq,
		IReadOnlyList<IngestionEventDto> events,
		bool isFinal,
		BatchMetadataDto? metadata,
		CancellationToken cancellationToken)
	{
		var job = await _dbContext.IngestionJobs.FindAsync(new object[] { jobId }, cancellationToken)
			?? throw new InvalidOperationException($"Ingestion job {jobId} не найден");

		if (job.Status == IngestionStatus.Cancelled)
			return new BatchResult(false, false, true, false);

		// A default ExpiresAt, used by the upload sources, means no expiry.
		if (job.ExpiresAt != default && DateTime.UtcNow > job.ExpiresAt)
			return new BatchResult(false, false, false, true);

		if (batchSeq <= job.LastBatchSeq)
			return new BatchResult(false, true, false, false);

		// Источник системы фиксируется при создании задачи; финальная metadata подставляет
		// его только если тег не назначен до начала импорта.
		if (isFinal && string.IsNullOrWhiteSpace(job.SourceSystemTag))
			ValidateSourceSystemLength(metadata?.SourceName, nameof(metadata.SourceName));

		// Events are written before the job counters are saved. On Npgsql they go through COPY on
		// the context's connection, outside the change tracker.
		await WriteEventsBatchAsync(jobId, batchSeq, events, cancellationToken);

		// Example: EventsReceived 200 plus a batch of 50 gives 250, and EventsWritten is set to
		// 250 as well.
		job.EventsReceived += events.Count;
		// В push-пути записанные события совпадают с принятыми.
		job.EventsWritten = job.EventsReceived;
		job.BatchesReceived++;
		job.LastBatchSeq = batchSeq;
		job.Status = IngestionStatus.Receiving;
		job.Stage = IngestionStage.Writing;
		job.ProgressUpdatedAt = DateTime.UtcNow;
		// The lifted comparison is false for null metadata, a null EventsTotal, or a value of zero
		// or below, so the previous estimate is kept in those cases.
		if (metadata?.EventsTotal > 0)
			job.RowsTotalEstimate = metadata.EventsTotal;

		// The final batch switches to Completed/Done in the same save as the counter updates.
		if (isFinal)
		{
			job.Status = IngestionStatus.Completed;
			job.Stage = IngestionStage.Done;
			job.CompletedAt = DateTime.UtcNow;

			if (metadata is not null)
			{
				job.MappingId = metadata.MappingId;
				// A tag set at creation always wins; metadata only fills in a blank tag.
				if (string.IsNullOrWhiteSpace(job.SourceSystemTag) && !string.IsNullOrWhiteSpace(metadata.SourceName))
					job.SourceSystemTag = metadata.SourceName;
				if (metadata.ActivitiesFound is not null)
					job.ActivitiesJson = System.Text.Json.JsonSerializer.Serialize(metadata.ActivitiesFound);
			}
		}

		await _dbContext.SaveChangesAsync(cancellationToken);

		_logger.LogInformation(
			"Batch {BatchSeq} принят для job {JobId}: {EventCount} событий, isFinal={IsFinal}",
			batchSeq, jobId, events.Count, isFinal);

		// Discovery is started only after the save, so it sees a Completed job. If the launch
		// throws, the job stays Completed with its events stored.
		if (isFinal)
		{
			// После финального batch запускается Discovery через launcher.
			await LaunchDiscoveryPipelineAsync(job, cancellationToken);
		}

		return new BatchResult(true, false, false, false);
	}

	/// <summary>
	/// A missing job, or one already Completed, Failed or Cancelled, returns without logging.
	/// Otherwise one of three branches runs: signal a running worker, move a non-push job's status
	/// through the claimer, or set Cancelled directly.
	/// </summary>
	public async Task CancelAsync(Guid jobId, CancellationToken cancellationToken)
	{
		var job = await (this._dbContext.IngestionJobs.FindAsync([jobId], cancellationToken));
		if (job is null) return;

		if (job.Status is IngestionStatus.Completed or IngestionStatus.Failed or IngestionStatus.Cancelled)
		{
			// Терминальное состояние: отмена не требуется
			return;
		}

		if (job.Status == IngestionStatus.Processing
			&& this._cancellationRegistry is not null && this._cancellationRegistry.IsRunning(jobId))
		{
			// Воркер запущен: кооперативная отмена, финализацию статуса выполняет воркер.
			this._cancellationRegistry.Cancel(jobId);
			// The worker finalises the status itself. This call only waits, up to CancelWait, for
			// the worker to finish.
			await this._cancellationRegistry.WaitForCompletionAsync(jobId, CancelWait, cancellationToken);
		}
		else if (job.Status is IngestionStatus.Pending or IngestionStatus.Processing
			&& job.Source is not IngestionSource.OperatorPush)
		{
			// A false result from the transition is handled as the worker having claimed the job
			// first.
			var claimer = new IngestionJobClaimer(this._dbContext);
			bool userClaimed = await claimer.TryTransitionAsync(
				jobId, job.Status, IngestionStatus.Cancelled, cancellationToken);

			// Refreshes the tracked job from the database, so the checks and the SaveChanges below
			// work from the row as it now stands, not from the values read before the transition.
			await this._dbContext.Entry(job).ReloadAsync(cancellationToken);
			if (!userClaimed)
			{
				// Гонка: воркер успел перехватить задачу — отменяем её кооперативно.
				if (job.Status == IngestionStatus.Processing && this._cancellationRegistry is not null
					&& this._cancellationRegistry.Cancel(jobId))
					await this._cancellationRegistry.WaitForCompletionAsync(jobId, CancelWait, cancellationToken);
			}
			else
			{
				// Reached only when this call performed the transition itself. Here it records the
				// completion time and drops the spool file along with its reference.
				job.CompletedAt = DateTime.UtcNow;
				if (job.SpoolId is not null)
				{
					this._spool?.Delete(job.SpoolId);
					job.SpoolId = null;
				}
				await this._dbContext.SaveChangesAsync(cancellationToken);
				// OCEL events are removed only after the save, and only when the reloaded job was
				// at the Discovery or Conformance stage.
				if (job.Stage is IngestionStage.RunningDiscovery or IngestionStage.RunningConformance
					&& this._ocelStore is not null)
					await this._ocelStore.DeleteByIngestionJobAsync(job.BusinessProcessId, jobId, cancellationToken);
			}
		}
		else
		{
			// Covers every other case, such as an OperatorPush job that is still receiving. Its
			// status is overwritten with no claim step.
			job.Status = IngestionStatus.Cancelled;
			job.CompletedAt = DateTime.UtcNow;
			await this._dbContext.SaveChangesAsync(cancellationToken);
		}

		// Logged after whichever branch ran, including when this call only waited for the worker
		// or lost the race.
		_logger.LogInformation("Ingestion job {JobId} отменён", jobId);
	}

	private async Task CancelActiveUploadJobsAsync(
		Guid businessProcessId,
		CancellationToken cancellationToken,
		Guid? excludeJobId)
	{
		// Push jobs are excluded, so DeleteJobsByBusinessProcessAsync deletes active push jobs
		// without cancelling them. The ids are materialised first, then cancelled one at a time.
		var activeJobIds = await this._dbContext.IngestionJobs
			.Where(job => job.BusinessProcessId == businessProcessId
				&& job.Source != IngestionSource.OperatorPush
				&& (job.Status == IngestionStatus.Pending || job.Status == IngestionStatus.Processing)
				&& (excludeJobId == null || job.Id != excludeJobId))
			.Select(job => job.Id)
			.ToListAsync(cancellationToken);

		foreach (var id in activeJobIds)
			await this.CancelAsync(id, cancellationToken);
	}

	public Task<IngestionJob?> GetAsync(Guid jobId, CancellationToken cancellationToken) =>
		_dbContext.IngestionJobs.FindAsync(new object[] { jobId }, cancellationToken).AsTask();

	/// <summary>
	/// Reverses the protection applied in CreateJobAsync. Only push jobs are created with a
	/// non-empty EncryptedSecret.
	/// </summary>
	public string DecryptSecret(IngestionJob job) => _secretProtector.Unprotect(job.EncryptedSecret);

	/// <summary>
	/// Запускает pipeline Discovery после финального batch через <see cref="IDiscoveryLauncher"/>.
	/// </summary>
	private async Task LaunchDiscoveryPipelineAsync(IngestionJob job, CancellationToken cancellationToken)
	{
		// SystemActorIds.Scheduler — маркер запуска, инициированного сервисом.
		await this._discoveryLauncher.StartDiscoveryFromIngestionAsync(
			job.Id,
			job.BusinessProcessId,
			SystemActorIds.Scheduler,
			DiscoveryTriggerSource.Scheduled,
			job.ProcessName,
			cancellationToken);
	}

	/// <summary>
	/// Записывает порцию событий в БД.
	/// Для Npgsql используется <b>бинарный COPY</b>, для других провайдеров — <c>AddRange + SaveChanges</c>.
	/// </summary>
	internal async Task<int> WriteEventsBatchAsync(
		Guid jobId,
		int batchSeq,
		IEnumerable<IngestionEventDto> events,
		CancellationToken cancellationToken,
		IProgress<long>? rowsWritten = null)
	{
		// Any provider whose name contains "Npgsql", ignoring case, takes the COPY path. Both
		// paths return the number of rows written and report progress every ProgressReportRows
		// rows, plus a final total.
		var providerName = this._dbContext.Database.ProviderName ?? string.Empty;
		var isNpgsql = providerName.Contains("Npgsql", StringComparison.OrdinalIgnoreCase);

		return isNpgsql
			? await this.WriteEventsBinaryCopyAsync(jobId, batchSeq, events, cancellationToken, rowsWritten)
			: await this.WriteEventsEntityFrameworkAsync(jobId, batchSeq, events, cancellationToken, rowsWritten);
	}

	private async Task<int> WriteEventsBinaryCopyAsync(
		Guid jobId,
		int batchSeq,
		IEnumerable<IngestionEventDto> events,
		CancellationToken cancellationToken,
		IProgress<long>? rowsWrittenProgress)
	{
		// Uses EF's own connection, so COPY joins an EF transaction that is already open on it.
		var connection = (NpgsqlConnection)this._dbContext.Database.GetDbConnection();
		var ambientTransaction = this._dbContext.Database.CurrentTransaction;

		// Если EF-транзакция открыта, а connection нет, COPY прошёл бы мимо транзакции.
		// Fail-fast ловит неверный порядок вызовов.
		if (ambientTransaction is not null && connection.State != System.Data.ConnectionState.Open)
			throw new InvalidOperationException(
				"WriteEventsBinaryCopyAsync: EF транзакция открыта, но connection не Open. " +
				"COPY попадёт мимо транзакции. Проверьте порядок вызовов IngestSyncAsync.");

		// Records whether this method opened the connection, which decides whether the finally
		// block closes it.
		var wasClosed = connection.State != System.Data.ConnectionState.Open;
		if (wasClosed)
			await connection.OpenAsync(cancellationToken);

		try
		{
			await using var writer = await connection.BeginBinaryImportAsync(
				@"COPY ""ai"".""IngestionEvents""
    (""JobId"", ""CaseId"", ""Activity"", ""Timestamp"", ""EndTimestamp"",
     ""Resource"", ""AttributesJson"", ""BatchSeq"")
FROM STDIN BINARY",
				cancellationToken);

			// The counter is incremented before each row. Example: 25000 rows report 10000, 20000
			// and, after completion, 25000; an empty sequence reports only 0.
			var rowsWritten = 0;
			foreach (var evt in events)
			{
				rowsWritten++;
				await writer.StartRowAsync(cancellationToken);
				await writer.WriteAsync(jobId, NpgsqlDbType.Uuid, cancellationToken);
				// A null CaseId or Activity becomes an empty string, while a null Resource or
				// AttributesJson is written as SQL NULL. The eight values per row must follow the
				// column order in the COPY statement.
				await writer.WriteAsync(evt.CaseId ?? string.Empty, NpgsqlDbType.Text, cancellationToken);
				await writer.WriteAsync(evt.Activity ?? string.Empty, NpgsqlDbType.Text, cancellationToken);
				// Npgsql принимает в timestamptz только DateTime с Kind=Utc: нормализация здесь,
				// чтобы Local/Unspecified не ронял батч исключением.
				await writer.WriteAsync(EnsureUtc(evt.Timestamp), NpgsqlDbType.TimestampTz, cancellationToken);
				if (evt.EndTimestamp.HasValue)
					await writer.WriteAsync(EnsureUtc(evt.EndTimestamp.Value), NpgsqlDbType.TimestampTz, cancellationToken);
				else
					await writer.WriteNullAsync(cancellationToken);
				if (evt.Resource != null)
					await writer.WriteAsync(evt.Resource, NpgsqlDbType.Text, cancellationToken);
				else
					await writer.WriteNullAsync(cancellationToken);
				if (evt.AttributesJson != null)
					await writer.WriteAsync(evt.AttributesJson, NpgsqlDbType.Text, cancellationToken);
				else
					await writer.WriteNullAsync(cancellationToken);
				await writer.WriteAsync(batchSeq, NpgsqlDbType.Integer, cancellationToken);

				if (rowsWritten % ProgressReportRows == 0)
					rowsWrittenProgress?.Report(rowsWritten);
			}

			// Without CompleteAsync, disposing the importer cancels the COPY and no rows from this
			// batch are kept.
			await writer.CompleteAsync(cancellationToken);
			rowsWrittenProgress?.Report(rowsWritten);

			_logger.LogDebug(
				"WriteEventsBatchAsync (BinaryCopy): job {JobId} batch {BatchSeq} — {Count} событий",
				jobId, batchSeq, rowsWritten);

			return rowsWritten;
		}
		finally
		{
			// Close только если МЫ открыли connection и нет внешней транзакции —
			// иначе соединением владеет вызывающий код.
			if (wasClosed && ambientTransaction is null && connection.State == System.Data.ConnectionState.Open)
				await connection.CloseAsync();
		}
	}

	private async Task<int> WriteEventsEntityFrameworkAsync(
		Guid jobId,
		int batchSeq,
		IEnumerable<IngestionEventDto> events,
		CancellationToken cancellationToken,
		IProgress<long>? rowsWrittenProgress)
	{
		// All entities are buffered and saved in one SaveChanges call. Progress reported during
		// the loop counts entities built, not rows saved. Timestamps are passed through unchanged,
		// and null text fields stay null.
		var entities = new List<IngestionEvent>();
		foreach (var e in events)
		{
			entities.Add(new IngestionEvent
			{
				JobId = jobId,
				CaseId = e.CaseId,
				Activity = e.Activity,
				Timestamp = e.Timestamp,
				EndTimestamp = e.EndTimestamp,
				Resource = e.Resource,
				AttributesJson = e.AttributesJson,
				BatchSeq = batchSeq,
			});
			if (entities.Count % ProgressReportRows == 0)
				rowsWrittenProgress?.Report(entities.Count);
		}

		// An empty batch skips SaveChanges and reports 0.
		if (entities.Count == 0)
		{
			rowsWrittenProgress?.Report(0);
			return 0;
		}

		_dbContext.IngestionEvents.AddRange(entities);
		await _dbContext.SaveChangesAsync(cancellationToken);
		rowsWrittenProgress?.Report(entities.Count);

		_logger.LogDebug(
			"WriteEventsBatchAsync (EFCore fallback): job {JobId} batch {BatchSeq} — {Count} событий",
			jobId, batchSeq, entities.Count);

		return entities.Count;
	}

	/// <summary>
	/// A Local value is converted using the machine's time zone, while an Unspecified value is
	/// relabelled as UTC without any shift. For example, 10:00 Unspecified stays 10:00 UTC, but
	/// 10:00 Local at UTC+3 becomes 07:00 UTC.
	/// </summary>
	private static DateTime EnsureUtc(DateTime value) => value.Kind switch
	{
		DateTimeKind.Utc => value,
		DateTimeKind.Local => value.ToUniversalTime(),
		_ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
	};
}
