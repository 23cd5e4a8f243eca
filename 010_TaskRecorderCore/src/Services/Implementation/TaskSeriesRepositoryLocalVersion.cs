/*
 * Serves a fixed in-memory list of three task series. LoadTaskSeriesList neither fetches anything
 * nor sends a messenger update, so subscribers to series updates are never notified.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TaskRecorder.Shared.Models;

namespace TaskRecorder.Core.Services.Implementation;

public class TaskSeriesRepositoryLocalVersion : ITaskSeriesRepository
{
    /// <summary>
    /// Deadlines are relative to DateTime.Today when the instance is created. Series 3, at Today
    /// minus one day, is already past its deadline and has one record.
    /// </summary>
    List<TaskRecordSeries> series = new()
    {
        new TaskRecordSeries { Id = 1, Title = "Task Series 1", Description = "Task Series 1 Description",
            AutorMail = "local@test.com", DeadLine = DateTime.Today.AddDays(3), SeriesCount = 10,
            SeriesRecordsCount = 0 },
        new TaskRecordSeries { Id = 2, Title = "Task Series 2", Description = "Task Series 2 Description",
            AutorMail = "local2@test.com", DeadLine = DateTime.Today.AddDays(5), SeriesCount = 15,
            SeriesRecordsCount = 0 },
        new TaskRecordSeries { Id = 3, Title = "Task Series 3", Description = "Task Series 3 Description", 
            AutorMail = "local3@test.com", DeadLine = DateTime.Today.AddDays(-1), SeriesCount = 5,
            SeriesRecordsCount = 1 }
    };

    public List<TaskRecordSeries> GetTaskSeriesList()
    {
        // Returns the same list instance each time, so changes the caller makes persist.
        return this.series;
    }

    public TaskRecordSeries GetTaskSeriesById(int id)
    {
        return this.series.FirstOrDefault(x => x.Id == id);
    }

    public Task LoadTaskSeriesList(int recorderId, bool showNotification = false)
    {
        return Task.CompletedTask;
    }
}
