using TaskRecorder.Shared.Models;

namespace TaskRecorder.Core.Services;

public interface ITaskSeriesRepository
{
    List<TaskRecordSeries> GetTaskSeriesList();
    TaskRecordSeries GetTaskSeriesById(int id);
    Task LoadTaskSeriesList(int recorderId, bool showNotification = false);
}
