/*
 * Creates or updates the External absence for one calendar event on each recorder that shares its
 * calendar. Existing rows are found by ExternalUid and recorder and are updated only when the
 * event's Sequence is higher. New rows are added to the context for the caller to save.
 */
using WelveLia.Shared.Extensions;
using WelveLia.Domain.TaskRecorder.Entities.Calendar;
using WelveLia.Domain.TaskRecorder.Enums;
using Ical.Net.CalendarComponents;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Services.TaskMining;

public partial class RecorderCalendarService
{
    private async Task UpsertCalendarEvent(CalendarEvent calendarEvent, List<int> recorderIds)
    {
        var existAbsences = await _db.TaskRecorderAbsences
            .Where(a => a.ExternalUid == calendarEvent.Uid && recorderIds.Contains(a.TaskRecorderId))
            .ToListAsync();
        
        // Keyed by recorder id, which assumes at most one stored absence per Uid and recorder;
        // ToDictionary throws on a repeated key.
        var existAbsencesDictionary = existAbsences.ToDictionary(e => e.TaskRecorderId);

        bool isRecurring = calendarEvent.RecurrenceRules.NotEmpty();
        // Only the first recurrence rule is kept, in its text form.
        string? recurrenceRule = isRecurring
            ? calendarEvent.RecurrenceRules.First().ToString()
            : null;

        foreach (var recorderId in recorderIds)
        {
            if (existAbsencesDictionary.TryGetValue(recorderId, out var existAbsence))
            {
                // An equal or lower Sequence leaves the row as stored. Example: with a stored 2,
                // an incoming 3 updates the row and an incoming 2 does not.
                if (calendarEvent.Sequence > existAbsence.Sequence)
                {
                    existAbsence.Start = calendarEvent.DtStart.AsUtc;
                    existAbsence.End = calendarEvent.DtEnd.AsUtc;
                    existAbsence.Name = calendarEvent.Summary;
                    existAbsence.Sequence = calendarEvent.Sequence;
                    existAbsence.IsRecurring = isRecurring;
                    existAbsence.RecurrenceRule = recurrenceRule;
                }
            }
            else
            {
                // New external absences are always marked productive.
                _db.TaskRecorderAbsences.Add(new TaskRecorderAbsence()
                {
                    ExternalUid = calendarEvent.Uid,
                    Sequence = calendarEvent.Sequence,
                    TaskRecorderId = recorderId,
                    AbsenceType = AbsenceType.External,
                    Start = calendarEvent.DtStart.AsUtc,
                    End = calendarEvent.DtEnd.AsUtc,
                    Name = calendarEvent.Summary,
                    IsProductive = true,
                    IsRecurring = isRecurring,
                    RecurrenceRule = recurrenceRule
                });
            }
        }
    }
}
