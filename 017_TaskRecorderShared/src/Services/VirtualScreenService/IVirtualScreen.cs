using System.Drawing;
using TaskRecorder.Shared.Models;

namespace TaskRecorder.Shared.Services.VirtualScreenService;

public interface IVirtualScreen
{
    Rectangle GetBounds();
    Picture? GetScreenshot(Rectangle? region = null);
    Guid SaveScreenshot();
}
