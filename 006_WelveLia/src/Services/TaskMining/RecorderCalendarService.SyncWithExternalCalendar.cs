/*
 * Reads every distinct external calendar link, downloads and parses its iCalendar data, and turns
 * relevant events into External absences for all recorders that share the link. Events are
 * deduplicated by Uid, keeping the highest Sequence. They are then filtered to those that fall, or
 * recur, inside a window from FirstScheduleValidFrom to five days ahead. A failure on one link is
 * logged and the rest continue; everything is saved once and a SignalR completion event is sent.
 */
using Ical.Net;
using Ical.Net.DataTypes;
using WelveLia.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    public async Task SyncWithExternalCalendar(CancellationToken ct = default)
    {
        // Grouping by URL means each calendar is downloaded once, even when many recorders point
        // to it.
        var recordersExternalCalendar = await _db.TaskRecorders
            .Where(r => !string.IsNullOrEmpty(r.ExternalCalendarUrl))
            .GroupBy(r => r.ExternalCalendarUrl)
            .Select(g => new { CalendarUrl = g.Key, RecorderIds = g.Select(r => r.Id).ToList()})
            .ToListAsync(ct);
        
        using var httpClient = _httpClientFactory.CreateClient();
        
        var from = new DateTime(FirstScheduleValidFrom, TimeOnly.MinValue);
        var to = _dateTimeProvider.UtcNow.AddDays(5);
		
        foreach (var el in recordersExternalCalendar)
        {
            try
            {
                var ics = await httpClient.GetStringAsync(el.CalendarUrl, ct);
				
                var calendar = Calendar.Load(ics);

                if (calendar == null)
                {
                    _logger.LogError("Invalid ics data");
                    continue;
                }

                // Several versions of one event share a Uid, and only the one with the highest
                // Sequence is kept, which matches the Sequence check in UpsertCalendarEvent.
                var events = calendar.Events
                    .GroupBy(e => e.Uid)
                    .Select(g => g.OrderByDescending(e => e.Sequence).First());

                foreach (var calendarEvent in events)
                {
                    // One-off events must start strictly after from and end strictly before to.
                    // For example, an event ending six days ahead is skipped until a later run.
                    if (calendarEvent.RecurrenceRules.IsEmpty())
                    {
                        // Если события не повторяются
                        if (calendarEvent.DtStart.AsUtc > from && calendarEvent.DtEnd.AsUtc < to)
                        {
                            await UpsertCalendarEvent(calendarEvent, el.RecorderIds);
                        }
                    }
                    else
                    {
                        // A recurring event qualifies if its recurrence yields any occurrence
                        // between from and to. Its stored Start and End are still those of the
                        // event itself.
                        bool isActualEvent =
                            calendarEvent.GetOccurrences(new CalDateTime(from, true))
                                .TakeWhileBefore(new CalDateTime(to, true))
                                .Any();

                        if (isActualEvent)
                        {
                            await UpsertCalendarEvent(calendarEvent, el.RecorderIds);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Catching per link keeps one unreachable or malformed calendar from stopping the
                // others. Changes from earlier links stay tracked and are saved below.
                _logger.LogError(e, "Error while trying get ics calendar");
            }
        }

        await _db.SaveChangesAsync(ct);

        await _signalRService.ExternalCalendarSyncCompleteEvent(ct);
    }
}
