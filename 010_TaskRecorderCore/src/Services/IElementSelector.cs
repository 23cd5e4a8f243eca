using System.Threading.Channels;
using TaskRecorder.Core.Models;

namespace TaskRecorder.Core.Services;

public interface IElementSelector
{
    void Start(bool calledFromRecorder);
    void Stop();
}

/// <summary>
/// A started browser selector: what the user does in the page comes out of Events.
/// </summary>
public interface IWebElementSelector : IElementSelector, IDisposable
{
    ChannelReader<CatchEventArgs> Events { get; }
}
