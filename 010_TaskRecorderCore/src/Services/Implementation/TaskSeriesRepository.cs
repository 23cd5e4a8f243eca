/*
 * Caches the task series list for a recorder, fetched through the task recorder connection. After
 * each load, a messenger message carries the list and the notification flag. An HTTP failure
 * clears the cache and broadcasts a NotExist license state. The getters read only the cache, so
 * they return nothing until a load has succeeded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using TaskRecorder.Core.Api;
using Splat;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.MessengerEvents.ChangedEvents;
using TaskRecorder.Shared.Models;

namespace TaskRecorder.Core.Services.Implementation;

public class TaskSeriesRepository : ITaskSeriesRepository, IEnableLogger
{
    private readonly ITaskRecorderConnection _taskRecorderConnection =
        Locator.Current.GetService<ITaskRecorderConnection>()!;

    private readonly IMessenger _messenger = Locator.Current.GetService<IMessenger>()!;
    private List<TaskRecordSeries> _tasksList = [];

    public List<TaskRecordSeries> GetTaskSeriesList()
    {
        // Returns the cached instance itself, so changes the caller makes show up in the cache.
        return _tasksList;
    }

    public TaskRecordSeries GetTaskSeriesById(int id)
    {
        return _tasksList.FirstOrDefault(x => x.Id == id);
    }

    public async Task LoadTaskSeriesList(int recorderId, bool showNotification = false)
    {
        try
        {
            this._tasksList = await _taskRecorderConnection.GetTaskRecordSeries(recorderId);
            _messenger.Send(new TaskRecordSeriesUpdateMessage(new SeriesUpdate(_tasksList, showNotification)));
        }
        catch (HttpRequestException e)
        {
            // Only HttpRequestException is caught. Other exceptions propagate, leave the previous
            // list in place and send no message.
            this._tasksList = new List<TaskRecordSeries>();
            this.Log().Error(e, "Error when getting the task list");
            _messenger.Send(new RecorderLicenseChangedMessage(LicenseState.NotExist));
        }
    }
}
