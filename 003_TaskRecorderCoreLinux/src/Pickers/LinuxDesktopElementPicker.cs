/*
 * Picks a desktop element through the Linux visual provider resolved from the Splat service
 * locator, honouring options that limit selection to root elements or reject elements owned by
 * this process.
 */
using System;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Splat;
using TaskRecorder.Core.Linux.Pickers.Factory;
using TaskRecorder.Shared.Contracts;
using TaskRecorder.Shared.Enums;
using TaskRecorder.Shared.Models;
using TaskRecorder.Shared.Models.VisualElement;

namespace TaskRecorder.Core.Linux.Pickers;

[SupportedOSPlatform("linux")]
public class LinuxDesktopElementPicker : IElementPicker
{
    private readonly LinuxVisualProvider _provider = Locator.Current.GetService<LinuxVisualProvider>()!;
    
    public async Task<VisualElementData?> PickElementAsync(ElementPickOptions options, CancellationToken cancellationToken = default)
    {
        // RootElementOnly maps to the RootOnly selector flag; otherwise default selector options
        // are passed.
        var element = await _provider.SelectElementAsync(options.RootElementOnly ? ElementSelectorOptions.RootOnly : default, cancellationToken);
        // Cancellation is checked again after the await, so a pick cancelled during selection
        // throws instead of returning.
        cancellationToken.ThrowIfCancellationRequested();
        // Because of the null-conditional chain, an element with no cursor process information is
        // still returned when IgnoreCurrentProcess is set.
        if (options.IgnoreCurrentProcess && element?.CursorPositionInfo?.Process?.Id == Environment.ProcessId)
            return null;
        return element;
    }

    private static PixelRect? GetElementRect(IVisualElement element)
    {
        if (element is not IVisualElementBounds bounds)
            return null;
        var rect = bounds.GetRectangle();
        return new PixelRect(rect.X, rect.Y, rect.Width, rect.Height);
    }
}
