/*
 * Wraps MSAA calls to get MSAAElement objects for a screen point, a window handle or the desktop.
 * FromPoint takes the object MSAA reports at the point, then walks its Children recursively
 * through FindDeepestElement, so the deepest on-screen element whose bounds contain the point is
 * returned instead of that coarse hit.
 */
using Accessibility;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using TaskRecorder.Core.Windows.Abstract.External;

namespace TaskRecorder.Core.Windows.Models;

public sealed class MSAAAutomation
{
    /// <summary>
    /// Try to find the deepest (accessible) element at the specified point.
    /// </summary>
    public MSAAElement FromPoint(Point point)
    {
#pragma warning disable 219
        Win32MSAA.AccessibleObjectFromPoint(point, out Accessibility.IAccessible ppacc, out object pvarChild);
#pragma warning restore 219

        var parentElement = new MSAAElement(ppacc);
        var deepestChild = FindDeepestElement(parentElement, point, 0).element;

        return deepestChild ?? parentElement;
    }

    /// <summary>
    /// Gets the desktop element as MSAA element.
    /// </summary>
    /// <returns>The desktop.</returns>
    public MSAAElement GetDesktop()
    {
        IAccessible desktopAccessible = Win32MSAA.GetAccessibleObjectFromHandle(Win32MSAA.GetDesktopWindow());
        var desktopParent = new MSAAElement(desktopAccessible);

        // The desktop's own element is picked from its children by matching Name; First throws
        // InvalidOperationException if none matches.
        return desktopParent.Children.First(child => child.Name == desktopParent.Name);
    }

    /// <summary>
    /// Gets the <see cref="Models.MSAAElement"/> from the window (or control) handle.
    /// </summary>
    /// <param name="hWnd">The handle.</param>
    /// <returns>The element.</returns>
    public MSAAElement FromHandle(IntPtr hWnd)
    {
        var currentAccessible = Win32MSAA.GetAccessibleObjectFromHandle(hWnd);
        return new MSAAElement(currentAccessible);
    }

    /// <summary>
    /// Returns the deepest matching element with its depth, or (null, -1) when nothing matches; -1
    /// lies below every real depth, which starts at 0.
    /// </summary>
    private (MSAAElement? element, int depth) FindDeepestElement(MSAAElement current, Point point, int depth)
    {
        if (!current.BoundingRectangle.IsEmpty)
        {
            if (!current.BoundingRectangle.Contains(point))
            {
                return (null, -1);
            }
        }

        // An element with an empty rectangle is not pruned. DefaultIfEmpty gives a leaf one (null,
        // -1) entry, so MaxBy never sees an empty sequence; on equal depths it keeps the earliest
        // child.
        var results = current.Children
                        .Select(child => FindDeepestElement(child, point, depth + 1))
                        .DefaultIfEmpty((null, -1));

        var deepestChild = results.MaxBy(result => result.depth);

        // An offscreen element is never returned itself, only a matching descendant or (null, -1).
        if (current.IsOffscreen)
        {
            return deepestChild;
        }

        // Example: a leaf at depth 2 sees (null, -1), and 2 > -1 returns the leaf; its parent at
        // depth 1 sees depth 2 and passes the leaf up.
        if (depth > deepestChild.depth)
        {
            return (current, depth);
        }

        return deepestChild;
    }
}
