namespace TaskRecorder.Services;

/// <summary>
/// Data the recorder keeps for the server it works with; cleared when the server's URL changes.
/// </summary>
public interface IDataService
{
    Task CleanAllLocalData();
}
