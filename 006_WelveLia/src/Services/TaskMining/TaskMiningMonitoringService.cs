using System.Data;
using System.Text.Json;
using ClickHouse.Client.Utility;
using WelveLia.Application.Common.Caching;
using WelveLia.Application.DTOs;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Application.DTOs.TaskRecorder;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Application.Interfaces.TaskMining;
using WelveLia.Domain.Common.Enums;
using WelveLia.Domain.TaskMining.Entities;
using WelveLia.Domain.TaskMining.Enums;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Entities.Calendar;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Clickhouse;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels;
using WelveLia.Services.Interfaces.Core.Notification;
using WelveLia.Services.TaskMining.Migrations;
using WelveLia.Services.TaskMining.Interfaces;
using WelveLia.ViewModels.TaskRecorder;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using TaskRecorderEntity = WelveLia.Domain.TaskRecorder.Entities.TaskRecorder;

namespace WelveLia.Services.TaskMining;

public partial class TaskMiningMonitoringService(
	ClickhouseConnectionFactory clickhouseConnectionFactory,
	PSDatabaseContext dbContext,
	IClickHouseDataMigrator clickHouseDataMigrator,
	IDateTimeProvider dateTimeProvider,
	SignalRService signalRService,
	ICacheService cacheService,
	IStringLocalizer<SharedResource> localizer,
	IUsersService usersService,
	ILogger<TaskMiningMonitoringService> logger,
	IMasterNotificationService masterNotificationService,
	MapsterMapper.IMapper mapper) : ITaskMiningMonitoringService
{
	/// <summary>
	/// Интервал допустимого простоя на стороне источника (даже при отсутствии сообщений).
	/// Подразумевается средний рабочий день в 8.5 часов, в нем пользователь может вести запись из перерывов, а также два рабочих интервала (утро и день)
	/// </summary>
	private static readonly TimeSpan NoActivityLimit = TimeSpan.FromHours(2.5);

	/// <summary>
	/// Начало рабочего дня по умолчанию — 08:30
	/// </summary>
	private static readonly TimeOnly DefaultWorkStart = new(8, 30);

	/// <summary>
	/// Конец рабочего дня по умолчанию — 18:00
	/// </summary>
	private static readonly TimeOnly DefaultWorkEnd = new(18, 0);

	/// <summary>
	/// Выполняет комплексную проверку состояния системы мониторинга Task Mining:
	/// 1. Проверяет доступность ClickHouse и наличие необходимых таблиц событий
	/// 2. Проверяет активность регистраторов (TaskRecorder), находящихся в рабочем режиме
	/// 3. Создает или закрывает алерты мониторинга в базе данных в зависимости от обнаруженных проблем
	/// 4. Отправляет уведомления администраторам о новых алертах
	/// 5. Кэширует статус доступности ClickHouse
	/// </summary>
	/// <param name="stoppingToken">Токен для корректного завершения операции</param>
	/// <returns>Task, представляющий асинхронную операцию проверки мониторинга</returns>
	public async Task CheckHealthTaskMining(CancellationToken stoppingToken)
	{
		// The migration and inactivity checks run only when ClickHouse is reachable and the
		// current user can insert into both event tables.
		var isConnectionSuccess = await CheckClickhouseConnectivity(stoppingToken);
		if (isConnectionSuccess)
		{
			// This runs before DetectInactiveClients so the LastActivity columns it reads already
			// carry newer cached timestamps.
			await PutRecordersLastSeenFromCache(stoppingToken);
			await CheckClickhouseMigrationStatus(stoppingToken);
			await DetectInactiveClients(stoppingToken);
		}
	}

	/// <summary>
	/// One active alert per category is the rule. A migration not yet applied opens
	/// MigrationProblem once. After migration, both tables present closes both categories,
	/// and otherwise DataSchemaProblem is opened once.
	/// </summary>
	public async Task CheckClickhouseMigrationStatus(CancellationToken cToken)
	{
		var isMigrationApplied = await clickHouseDataMigrator.IsMigrationApplied();
		if (isMigrationApplied)
		{
			MonitoringAlert? newAlert;
			int activityEventsTableExists;
			var conn = clickhouseConnectionFactory.CreateConnection();
			try
			{
				// EXISTS TABLE returns 1 when the table exists and 0 otherwise.
				int eventsTableExists = await conn.QuerySingleAsync<int>("EXISTS TABLE UserEvents;");
				activityEventsTableExists = await conn.QuerySingleAsync<int>("EXISTS TABLE ActivityEvents");
				if (eventsTableExists == 1 && activityEventsTableExists == 1)
				{
					// Both tables present also means the migration took effect, so a lingering
					// MigrationProblem alert is closed too.
					await ResolveAlerts([AlertCategory.MigrationProblem, AlertCategory.DataSchemaProblem], cToken);
					return;
				}
				var details = string.Empty;
				if (eventsTableExists == 0)
					details = "ClickhouseTableUserEventsNotExists";
				if (activityEventsTableExists == 0)
					details = "ClickhouseTableActivityEventsNotExists";
				var existsAlert = await dbContext.MonitoringAlerts
					.FirstOrDefaultAsync(m => m.Status == AlertStatus.New &&
											m.Category == AlertCategory.DataSchemaProblem, cToken);
				var message = "ClickhouseInconsistentData";
				// Получаем существующие детали
				MonitoringAlertInfo existDetails = null;
				if (details != null)
					existDetails = await dbContext.MonitoringAlertInfos
						.FirstOrDefaultAsync(info => info.AlertInfoKey == details);
				var existMessage = await dbContext.MonitoringAlertInfos.FirstOrDefaultAsync(info => info.AlertInfoKey == message);
				// With an active DataSchemaProblem alert already present, nothing is changed or
				// sent again.
				if (existsAlert == null)
				{
					// Info rows already stored under the same key are reused instead of inserting
					// duplicates.
					var alertInfo = new List<MonitoringAlertInfo>
					{
						existMessage ?? new MonitoringAlertInfo { InfoType = AlertInfoType.Message, AlertInfoKey = message },
						existDetails ?? new MonitoringAlertInfo { InfoType = AlertInfoType.Details, AlertInfoKey = details },
					};
					newAlert = new MonitoringAlert
					{
						DetectedAt = dateTimeProvider.UtcNow,
						Type = AlertType.Error,
						Status = AlertStatus.New,
						Category = AlertCategory.DataSchemaProblem,
						MonitoringAlertInfos = alertInfo
					};
					dbContext.MonitoringAlerts.Add(newAlert);
					// Saved before the live event and notification so both refer to a stored alert
					// and its Id.
					await dbContext.SaveChangesAsync(cToken);
					var mapped = mapper.Map<MonitoringAlertViewModel>(newAlert);
					await signalRService.MonitoringAlertEvent(mapped, cToken);
					await SendNotificationAlertToAdmin(newAlert, cToken);
				}
				// Если такое уведомление уже есть, то Ничего не меняем
			}
			finally
			{
				if (conn != null)
					await conn.DisposeAsync();
			}
		}
		else
		{
			var existsAlert = await dbContext.MonitoringAlerts
				.FirstOrDefaultAsync(m => m.Status == AlertStatus.New &&
										m.Category == AlertCategory.MigrationProblem, cToken);
			// An active alert of this category already exists, so no second alert or notification
			// is created.
			if (existsAlert != null)
				return;
			var message = "ClickhouseMigrationNotApplied";
			var existMessage = await dbContext.MonitoringAlertInfos.FirstOrDefaultAsync(info => info.AlertInfoKey == message);
			List<MonitoringAlertInfo> infos =
			[
				existMessage ?? new MonitoringAlertInfo { InfoType = AlertInfoType.Message, AlertInfoKey = message },
			];
			var newAlert = new MonitoringAlert
			{
				DetectedAt = dateTimeProvider.UtcNow,
				Type = AlertType.Error,
				Status = AlertStatus.New,
				Category = AlertCategory.MigrationProblem,
				MonitoringAlertInfos = infos
			};
			dbContext.MonitoringAlerts.Add(newAlert);
			await dbContext.SaveChangesAsync(cToken);
			var mapped = mapper.Map<MonitoringAlertViewModel>(newAlert);
			await signalRService.MonitoringAlertEvent(mapped, cToken);
			await SendNotificationAlertToAdmin(newAlert, cToken);
		}
	}

	public async Task<bool> CheckClickhouseConnectivity(CancellationToken cToken)
	{
		try
		{
			// Если нет ошибки, то возвращаем true
			await using var conn = clickhouseConnectionFactory.CreateConnection();
			// Any failure here, including a missing UserEvents table, lands in the connectivity
			// category.
			await conn.ExecuteScalarAsync("SELECT 1 FROM UserEvents LIMIT 1");

			// CHECK GRANT returns 1 when the current user holds the privilege and 0 otherwise.
			int userEventsInsertGrant = await conn.QuerySingleAsync<int>("CHECK GRANT INSERT ON UserEvents;");
			int inputEventsInsertGrant = await conn.QuerySingleAsync<int>("CHECK GRANT INSERT ON ActivityEvents;");

			if (userEventsInsertGrant == 0 || inputEventsInsertGrant == 0)
				throw new NotAccessException(localizer["NoGrantToInsertForCurrentUser"]);
			await ResolveAlerts([AlertCategory.ClickhouseUnavailable, AlertCategory.ClickhouseNotGrantsForWrite], cToken);
			// The status expires after 6 minutes, so if checks stop running the key disappears
			// instead of staying stale.
			await cacheService.SetAsync("clickhouse:health:status", true, TimeSpan.FromMinutes(6), cToken);
			return true;
		}
		// Если во время работы метода возникла ошибка, то создадим алерт проблемы с доступом и вернем false
		catch (Exception e)
		{
			MonitoringAlert? newAlert;
			logger.LogError(e, "Checking the availability of the database found an error");
			string alertMessage;
			AlertCategory alertCategory;
			if (e is NotAccessException)
			{
				alertCategory = AlertCategory.ClickhouseNotGrantsForWrite;
				alertMessage = "NoAccesToWriteInClickhouse";
			}
			else
			{
				alertCategory = AlertCategory.ClickhouseUnavailable;
				alertMessage = "ClickhouseNotAvailable";
			}
			// The exception message itself is the details key. An active alert is treated as the
			// same only if it already links the stored row for this message.
			var existDetails = await dbContext.MonitoringAlertInfos.FirstOrDefaultAsync(
				info => info.InfoType == AlertInfoType.Details &&
						info.AlertInfoKey ==
						e.Message); // Проверка, существует ли детальное сообщение об ошибке в БД 
			var existMessage = await dbContext.MonitoringAlertInfos
				.FirstOrDefaultAsync(info => info.AlertInfoKey == alertMessage);
			// Проверка не было ли уже сообщения об ошибке

			var existsAlert = await dbContext.MonitoringAlerts
				.Include(m => m.MonitoringAlertInfos)
				.FirstOrDefaultAsync(m => m.Status == AlertStatus.New &&
										m.Category == alertCategory &&
										m.MonitoringAlertInfos.Contains(existDetails), cToken);
			var simpleAlert = existMessage ?? new MonitoringAlertInfo
			{
				InfoType = AlertInfoType.Message,
				AlertInfoKey = alertMessage
			};
			var detailsAlert = existDetails ?? new MonitoringAlertInfo
			{
				InfoType = AlertInfoType.Details,
				AlertInfoKey = e.Message
			};
			// A matching alert only gets missing infos added. No live event or notification is
			// sent again.
			if (existsAlert != null)
			{
				if (!existsAlert.MonitoringAlertInfos.Any(info =>
						info.InfoType == AlertInfoType.Message &&
						info.AlertInfoKey == alertMessage))
					existsAlert.MonitoringAlertInfos.Add(simpleAlert);
				if (!existsAlert.MonitoringAlertInfos.Any(info =>
						info.InfoType == AlertInfoType.Details &&
						info.AlertInfoKey == e.Message))
					existsAlert.MonitoringAlertInfos.Add(detailsAlert);
				await cacheService.SetAsync("clickhouse:health:status", false, TimeSpan.FromMinutes(6),
					cToken);
				return false;
			}
			var infos = new List<MonitoringAlertInfo>
			{
				simpleAlert,
				detailsAlert
			};
			// Если нет уведомления, то создадим его, добавим в бд, вернем false, так как соединение нет
			newAlert = new MonitoringAlert
			{
				DetectedAt = dateTimeProvider.UtcNow,
				Type = AlertType.Error,
				Status = AlertStatus.New,
				Category = alertCategory,
				MonitoringAlertInfos = infos

			};

			dbContext.MonitoringAlerts.Add(newAlert);
			await dbContext.SaveChangesAsync(cToken);
			var mapped = mapper.Map<MonitoringAlertViewModel>(newAlert);
			await signalRService.MonitoringAlertEvent(mapped, cToken);
			await SendNotificationAlertToAdmin(newAlert, cToken);
			await cacheService.SetAsync("clickhouse:health:status", false, TimeSpan.FromMinutes(6),
				cToken);
			return false;
		}
	}

	#region Проверка активности программ без сообщений большее количество времени

	/// <summary>
	/// A null, empty or unknown time zone id falls back to UTC instead of failing the check.
	/// </summary>
	private static DateTime GetRecorderLocalTime(string? recorderTimezone, DateTime utcNow)
	{
		if (string.IsNullOrEmpty(recorderTimezone))
			return utcNow;

		try
		{
			var tz = TimeZoneInfo.FindSystemTimeZoneById(recorderTimezone);
			return TimeZoneInfo.ConvertTime(utcNow, tz);
		}
		catch
		{
			return utcNow;
		}
	}

	/// <summary>
	/// Выполняет проверку того, что текущая дата и время соответствуют рабочему расписанию по умолчанию:
	/// - Исключает уикенды (суббота и воскресенье)
	/// - Проверяет время между началом (8:30) и окончанием (18:00) рабочего дня
	/// Метод используется для пропуска проверки активности регистраторов, 
	/// если им не назначен график работы или если текущее время нерабочее
	/// </summary>
	/// <param name="currentDate">Текущая дата для проверки</param>
	/// <param name="currentTime">Текущее время для проверки</param>
	/// <returns>
	/// True, если дата и время соответствуют рабочему дню по умолчанию,
	/// False, если это выходной или нерабочее время
	/// </returns>
	private static bool IsDefaultWorkTime(DateOnly currentDate, TimeOnly currentTime)
	{
		var isWeekend = currentDate.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
		if (isWeekend)
			return false;
		// The default interval is half-open. 08:29 and 18:00 are outside it, while 08:30 and 17:59
		// are inside.
		if (currentTime >= DefaultWorkStart && currentTime < DefaultWorkEnd)
			return true;
		return false;
	}

	/// <summary>
	/// Проверяет, попадает ли текущее время в рабочий интервал по умолчанию
	/// относительно часового пояса регистратора.
	/// Рабочий день: понедельник-пятница, 08:30-18:00.
	/// </summary>
	/// <param name="recorderTimeZone">Часовой пояс регистратора</param>
	/// <param name="utcNow">Текущее время в UTC</param>
	/// <returns>True, если текущее время соответствует рабочему интервалу по умолчанию</returns>
	private static bool IsDefaultWorkTimeInRecorderTimezone(string? recorderTimeZone, DateTime utcNow)
	{
		var localTime = GetRecorderLocalTime(recorderTimeZone, utcNow);
		var currentDate = DateOnly.FromDateTime(localTime.Date);
		var currentTime = TimeOnly.FromDateTime(localTime);
		return IsDefaultWorkTime(currentDate, currentTime);
	}

	/// <summary>
	/// Определяет, находится ли регистратор в состоянии "на дежурстве" в текущий момент.
	/// Учитывает расписание, время работы, выходные и отсутствия.
	/// Время utcTime ожидается в том же формате, что и WorkStart/WorkEnd в расписании (UTC).
	/// </summary>
	private static bool IsOnDuty(TaskRecorderEntity recorder, TimeOnly utcTime, DateTime utcNow)
	{
		// Используем часовой пояс регистратора для определения локальной даты
		var localTime = GetRecorderLocalTime(recorder.RecorderTimeZone, utcNow);
		var localDate = DateOnly.FromDateTime(localTime.Date);

		// Only a schedule that has started and has no ValidTo counts. Without one the recorder is
		// never on duty, so recorders with absences but no open schedule are never checked.
		var schedule = recorder.Schedules?.FirstOrDefault(s =>
			s.ValidFrom <= localDate &&
			!s.ValidTo.HasValue);

		if (schedule == null)
			return false;

		// Проверка выходных
		if (schedule.Weekends != null && schedule.Weekends.Contains(localDate.DayOfWeek))
			return false;

		if (schedule.WorkStart.HasValue && schedule.WorkEnd.HasValue)
		{
			// Work hours are half-open [WorkStart, WorkEnd). If only one bound is set, no hour
			// limit applies.
			if (utcTime < schedule.WorkStart.Value || utcTime >= schedule.WorkEnd.Value)
				return false;
		}

		// Перерыв
		if (schedule.BreakStart.HasValue && schedule.BreakEnd.HasValue)
		{
			// The break is half-open as well. A time equal to BreakEnd counts as working again.
			if (utcTime >= schedule.BreakStart.Value && utcTime < schedule.BreakEnd.Value)
				return false;
		}

		// Отсутствие
		if (recorder.Absences != null)
		{
			foreach (var absence in recorder.Absences)
			{
				// Нормализуем даты отсутствия так же, как при сохранении:
				// - Vacation/SickLeave: до конца дня (23:59:59.999 UTC)
				// - BusinessTrip: до начала рабочего дня (WorkStart в часовом поясе регистратора)
				var (absenceStart, absenceEnd) = WelveLia.Helpers.ScheduleTimeHelper.NormalizeAbsenceDates(
					absence.Start.ToUniversalTime(), absence.End.ToUniversalTime(), absence.AbsenceType);
				// The absence window is half-open in UTC after normalization, so at the exact end
				// instant the recorder is on duty again.
				if (utcNow >= absenceStart && utcNow < absenceEnd)
					return false;
			}
		}

		return true;
	}

	/// <summary>
	/// Выполняет проверку активности клиентов (регистраторов) Task Mining на основе расписания работы и последней записи событий:
	/// 1. Получает всех регистраторов в рабочем режиме с включенной тиковой или фоновой записью
	/// 2. Проверяет актуальность последних записей событий для каждого регистратора
	/// 3. Учитывает расписание работы регистратора и отсутствия (отпуск, больничный, командировка)
	/// 4. Если у регистратора есть проблемы с записью событий, создает или обновляет алерт
	/// 5. Проверяет, нет ли регистраторов на дежурстве в текущий момент
	/// 6. Закрывает алерты, если регистраторы возвращаются в норму
	/// </summary>
	/// <param name="cToken">Токен для корректного завершения операции</param>
	/// <returns>Task, представляющий асинхронную операцию проверки активности клиентов</returns>
	public async Task DetectInactiveClients(CancellationToken cToken)
	{
		var utcNow = dateTimeProvider.UtcNow;
		var utcTime = TimeOnly.FromDateTime(utcNow);

		// LicensedMode is a bit set. Activated must be set, plus at least one of TickModeEnabled or
		// DarkRecorderEnabled. The per-mode checks below then use the separate enabled flags.
		var allActiveRecorders = await dbContext.TaskRecorders
			.Where(t => ((TaskRecorderLicensedMode)((int)t.LicensedMode & (int)TaskRecorderLicensedMode.Activated)) == TaskRecorderLicensedMode.Activated)
			.Where(t => ((TaskRecorderLicensedMode)((int)t.LicensedMode & (int)TaskRecorderLicensedMode.TickModeEnabled)) != 0 ||
				((TaskRecorderLicensedMode)((int)t.LicensedMode & (int)TaskRecorderLicensedMode.DarkRecorderEnabled)) != 0)
			.AsNoTracking()
			.Select(t => new
			{
				RecorderId = t.Id,
				IsDarkModeEnabled = t.IsDarkRecorderEnabled,
				t.IsTickModeEnabled,
				t.LastActivityDarkAt,
				t.LastActivityTickAt,
				t.RecorderTimeZone
			})
			.ToListAsync(cToken);

		var allActiveRecordersIds = allActiveRecorders.Select(r => r.RecorderId).ToHashSet();

		// Предварительная фильтрация: проверяем наличие графика хотя бы у одного из активных регистраторов
		var hasAnySchedule = await dbContext.TaskRecorderSchedules
			.AnyAsync(s => allActiveRecordersIds.Contains(s.TaskRecorderId), cToken);

		if (!hasAnySchedule)
		{
			// Ни у кого нет графика — проверяем только общее рабочее время
			allActiveRecorders = allActiveRecorders.Where(r => IsDefaultWorkTimeInRecorderTimezone(r.RecorderTimeZone, utcNow)).ToList();
			// Nobody is in working time, so the inactivity alert is closed and HasDataIssues flags
			// are left as they are.
			if (allActiveRecorders.Count == 0)
			{
				await ResolveAlerts([AlertCategory.InactiveRecorders], cToken);
				return;
			}
		}
		else
		{

			var recordersWithRelations = await dbContext.TaskRecorders
				.Include(x => x.Schedules)
				.Include(x => x.Absences)
				.Where(r => r.Schedules.Any() || r.Absences.Any())
				.Where(r => allActiveRecordersIds.Contains(r.Id))
				.AsNoTracking()
				.ToListAsync(cToken);

			var onDutyRecorderIds = recordersWithRelations
				.Where(r => IsOnDuty(r, utcTime, utcNow))
				.Select(r => r.Id)
				.ToHashSet();

			// No recorder is on duty, so the alert is closed and the method returns before the
			// HasDataIssues updates.
			if (onDutyRecorderIds.Count == 0)
			{
				await ResolveAlerts([AlertCategory.InactiveRecorders], cToken);
				return;
			}

			// Once any active recorder has a schedule, only on-duty recorders remain. Those with
			// no schedule lose the default working-hours check.
			allActiveRecorders = allActiveRecorders.Where(r => onDutyRecorderIds.Contains(r.RecorderId)).ToList();
		}

		// ===============================
		//  ПРОВЕРКА ПРОБЛЕМ КОНКРЕТНЫХ РЕГИСТРАТОРОВ
		// ===============================
		var countWithTickBroken = 0;
		var countWithDarkBroken = 0;
		var recordersWithProblems = new HashSet<int>();

		foreach (var recorder in allActiveRecorders)
		{
			// Проверка TickMode (Тиковая запись)
			if (recorder.IsTickModeEnabled)
			{
				var tickCacheKey = CacheKeysHelper.LastActivityTickRecorderKey(recorder.RecorderId);
				// A cached last write takes precedence over the column whenever a cache entry
				// exists. The column is only the fallback.
				DateTime lastActivityTickAt = cacheService.TryGetValue<RecorderLastWriteCacheEntry>(tickCacheKey, out var lastWriteTickCach)
					? lastWriteTickCach.LastWrite
					: recorder.LastActivityTickAt;
				var tickIdle = utcNow - lastActivityTickAt;

				// Idle is measured against the strict limit. Example: last write 09:00 and now
				// 11:31 gives 2h31m, which exceeds 2h30m and counts as broken. A gap of exactly
				// 2h30m does not count.
				if (tickIdle > NoActivityLimit)
				{
					// A recorder broken in both modes is counted once in each counter but appears
					// once in recordersWithProblems. Example: one such recorder gives tick 1, dark
					// 1 and NoDataFromMonitors count 2.
					countWithTickBroken++;
					recordersWithProblems.Add(recorder.RecorderId);
				}
			}

			// Проверка DarkMode (Фоновая запись)
			if (recorder.IsDarkModeEnabled)
			{
				var darkCacheKey = CacheKeysHelper.LastActivityDarkRecorderKey(recorder.RecorderId);
				DateTime lastActivityDarkAt = cacheService.TryGetValue<RecorderLastWriteCacheEntry>(darkCacheKey, out var cacheEntry)
					? cacheEntry.LastWrite
					: recorder.LastActivityDarkAt;
				var darkIdle = utcNow - lastActivityDarkAt;

				if (darkIdle > NoActivityLimit)
				{
					countWithDarkBroken++;
					recordersWithProblems.Add(recorder.RecorderId);
				}
			}
		}

		// ===============================
		//  СОЗДАНИЕ АЛЕРТА, ЕСЛИ ЕСТЬ ПРОБЛЕМЫ
		// ===============================
		if (countWithTickBroken + countWithDarkBroken > 0)
		{
			var existsAlert = await dbContext.MonitoringAlerts
				.Include(m => m.MonitoringAlertInfos)
				.FirstOrDefaultAsync(m => m.Status == AlertStatus.New &&
										 m.Category == AlertCategory.InactiveRecorders, cToken);

			var details = new List<MonitoringAlertInfo>();

			// Добавляем информацию о проблемах с TickMode
			if (countWithTickBroken > 0)
			{
				// Info rows are matched on key and count together. A stored row is reused only
				// when its count equals the current one; otherwise a new row with the new count is
				// created.
				var existTick = await dbContext.MonitoringAlertInfos.FirstOrDefaultAsync(
				info => info.InfoType == AlertInfoType.Details &&
						info.AlertInfoKey == "NoDataFromMonitorsTickMode" &&
						info.AlertObjectsCount == countWithTickBroken);

				details.Add(existTick ?? new MonitoringAlertInfo
				{
					InfoType = AlertInfoType.Details,
					AlertInfoKey = "NoDataFromMonitorsTickMode",
					AlertObjectsCount = countWithTickBroken
				});
			}

			// Добавляем информацию о проблемах с DarkMode
			if (countWithDarkBroken > 0)
			{
				var existDark = await dbContext.MonitoringAlertInfos.FirstOrDefaultAsync(
				info => info.InfoType == AlertInfoType.Details &&
						info.AlertInfoKey == "NoDataFromMonitorsDarkMode" &&
						info.AlertObjectsCount == countWithDarkBroken);
				details.Add(existDark ?? new MonitoringAlertInfo
				{
					InfoType = AlertInfoType.Details,
					AlertInfoKey = "NoDataFromMonitorsDarkMode",
					AlertObjectsCount = countWithDarkBroken
				});
			}

			// Добавляем общую информацию
			var generalDetails = await dbContext.MonitoringAlertInfos.FirstOrDefaultAsync(
				info => info.InfoType == AlertInfoType.Message &&
						info.AlertInfoKey == "NoDataFromMonitors" &&
						info.AlertObjectsCount == countWithTickBroken + countWithDarkBroken);
			details.Add(generalDetails ?? new MonitoringAlertInfo
			{
				InfoType = AlertInfoType.Message,
				AlertInfoKey = "NoDataFromMonitors",
				AlertObjectsCount = countWithTickBroken + countWithDarkBroken
			});

			// An existing alert gets its infos replaced and a live event, but the administrator is
			// not notified again.
			if (existsAlert != null)
			{
				// Обновляем существующий алерт

				existsAlert.MonitoringAlertInfos = details;

				await dbContext.SaveChangesAsync(cToken);
				var mapped = mapper.Map<MonitoringAlertViewModel>(existsAlert);
				await signalRService.MonitoringAlertEvent(mapped, cToken);
			}
			else
			{
				// Создаем новый алерт
				var newAlert = new MonitoringAlert
				{
					DetectedAt = dateTimeProvider.UtcNow,
					Type = AlertType.Error,
					Status = AlertStatus.New,
					Category = AlertCategory.InactiveRecorders,
					MonitoringAlertInfos = details,
				};

				dbContext.MonitoringAlerts.Add(newAlert);
				await dbContext.SaveChangesAsync(cToken);
				var mappedNew = mapper.Map<MonitoringAlertViewModel>(newAlert);
				await signalRService.MonitoringAlertEvent(mappedNew, cToken);
				await SendNotificationAlertToAdmin(newAlert, cToken);
			}
		}

		// 1. Пометить всех регистраторов с проблемами как HasDataIssues = true
		if (recordersWithProblems.Count > 0)
		{
			// Problem recorders are flagged first, and then every other recorder is cleared, so
			// exactly the current problem set carries the flag.
			await dbContext.TaskRecorders
				.Where(t => recordersWithProblems.Contains(t.Id))
				.ExecuteUpdateAsync(s => s.SetProperty(t => t.HasDataIssues, true), cToken);

			// 2. Сбросить флаг HasDataIssues для остальных регистраторов
			await dbContext.TaskRecorders
				.Where(t => !recordersWithProblems.Contains(t.Id))
				.ExecuteUpdateAsync(s => s.SetProperty(t => t.HasDataIssues, false), cToken);
		}
		else
		{
			await dbContext.TaskRecorders
				.Where(t => t.HasDataIssues == true)
				.ExecuteUpdateAsync(s => s.SetProperty(t => t.HasDataIssues, false), cToken);

			// Закрываем алерт, если проблем нет
			await ResolveAlerts([AlertCategory.InactiveRecorders], cToken);
		}
	}

	#endregion

	#region Управление алертами мониторинга

	/// <summary>
	/// Ordered by the numeric value of Type, then newest first within each type.
	/// </summary>
	public async Task<IReadOnlyList<MonitoringAlert>> GetActiveAlerts(CancellationToken cToken)
	{
		var activeAlerts = await dbContext.MonitoringAlerts.AsNoTracking()
			.Include(m => m.MonitoringAlertInfos)
			.Where(m => m.Status == AlertStatus.New)
			.OrderBy(m => m.Type)
			.ThenByDescending(m => m.DetectedAt)
			.ToListAsync(cToken);

		return activeAlerts;
	}

	public async Task<Guid> UpdateAlertStatus(Guid alertId, AlertStatusUpdateDto dto, CancellationToken cToken)
	{
		// An unknown id throws NotFoundException instead of returning a default.
		var alert = await dbContext.MonitoringAlerts.FirstOrDefaultAsync(a => a.Id == alertId, cToken)
					?? throw new NotFoundException(localizer["MonitoringAlertNotFound"]);

		alert.Status = dto.NewStatus;

		await dbContext.SaveChangesAsync(cToken);

		return alertId;
	}

	public Task<bool> IsThereActiveAlerts()
	{
		return dbContext.MonitoringAlerts.AnyAsync(a => a.Status == AlertStatus.New);
	}

	/// <summary>
	/// Данные из кеша не попадают в актуальные значения Регистраторов. Это нужно тут для актуального состояния.
	/// </summary>
	public async Task PutRecordersLastSeenFromCache(CancellationToken cToken)
	{
		// Keys ending in activity_events feed the tick timestamps and those ending in user_events
		// feed the dark timestamps. Keys whose recorder id does not parse are skipped.
		var tickCacheKeys = cacheService.GetAllKeys("*").Where(key => key.EndsWith("activity_events:last_seen"));
		var darkCacheKeys = cacheService.GetAllKeys("*").Where(key => key.EndsWith("user_events:last_seen"));

		var tickRecorderIds = tickCacheKeys
			.Select(CacheKeysHelper.ParseRecorderIdFromCacheKey)
			.Where(id => id.HasValue)
			.Select(id => id!.Value)
			.ToList();

		var darkRecorderIds = darkCacheKeys
			.Select(CacheKeysHelper.ParseRecorderIdFromCacheKey)
			.Where(id => id.HasValue)
			.Select(id => id!.Value)
			.ToList();

		var allRecorderIds = tickRecorderIds.Union(darkRecorderIds).Distinct().ToList();

		// No cached recorders means nothing to update and no database round trip.
		if (allRecorderIds.Count == 0)
			return;

		var recorders = await dbContext.TaskRecorders
			.Where(r => allRecorderIds.Contains(r.Id))
			.ToDictionaryAsync(r => r.Id, cToken);

		// Обновляем LastActivityTickAt
		foreach (var recorderId in tickRecorderIds)
		{
			var key = CacheKeysHelper.LastActivityTickRecorderKey(recorderId);
			// A cached value is written only when it is newer, so the column never moves
			// backwards.
			if (cacheService.TryGetValue<RecorderLastWriteCacheEntry>(key, out var cacheEntry) &&
				recorders.TryGetValue(recorderId, out var recorder) &&
				cacheEntry!.LastWrite > recorder.LastActivityTickAt)
			{
				recorder.LastActivityTickAt = cacheEntry.LastWrite;
			}
		}

		// Обновляем LastActivityDarkAt
		foreach (var recorderId in darkRecorderIds)
		{
			var key = CacheKeysHelper.LastActivityDarkRecorderKey(recorderId);
			if (cacheService.TryGetValue<RecorderLastWriteCacheEntry>(key, out var cacheEntry) &&
				recorders.TryGetValue(recorderId, out var recorder) &&
				cacheEntry!.LastWrite > recorder.LastActivityDarkAt)
			{
				recorder.LastActivityDarkAt = cacheEntry.LastWrite;
			}
		}

		// The recorders were loaded tracked, so all moved timestamps are stored in one save.
		await dbContext.SaveChangesAsync(cToken);
	}

	#endregion

	#region Вспомогательные методы для мониторинга

	private Task ResolveAlerts(AlertCategory[] categories, CancellationToken cToken) =>
		dbContext.MonitoringAlerts
			.Where(m => m.Status == AlertStatus.New && categories.Contains(m.Category))
			.ExecuteUpdateAsync(s => s.SetProperty(m => m.Status, AlertStatus.Resolved).SetProperty(m => m.ResolvedAt, dateTimeProvider.UtcNow), cToken);

	private async Task SendNotificationAlertToAdmin(MonitoringAlert alert, CancellationToken cToken)
	{
		var user = await usersService.GetAdminUser();

		// Without an administrator whose Id parses as a Guid, no notification is sent and no error
		// is raised.
		if (user is null || !Guid.TryParse(user.Id, out var userIdentifier))
			return;

		var market = alert.MonitoringAlertInfos.FirstOrDefault(info => info.InfoType == AlertInfoType.Message)?.AlertInfoKey ?? string.Empty;
		// Each details key is a localized format string with AlertObjectsCount as its argument.
		// Example: a count of 3 fills the placeholder with 3.
		var detailSubject = string.Join(Environment.NewLine, alert.MonitoringAlertInfos.Where(info => info.InfoType == AlertInfoType.Details).Select(info => string.Format(localizer[info.AlertInfoKey], info.AlertObjectsCount)));

		await masterNotificationService.SendNotificationAsync(NotificationModule.Recorder, new NotificationCreateRequest
		{
			Type = NotificationType.TaskMiningMonitoringAlert,
			Title = localizer[market].Value,
			Description = "TaskMiningMonitoringAlert",
			Identificator = alert.Id,
			ToUsers = [userIdentifier],
			ErrorMessage = localizer[market].Value,
			ErrorDetail = detailSubject ?? string.Empty,
		}, cToken);
	}

	#endregion
}
