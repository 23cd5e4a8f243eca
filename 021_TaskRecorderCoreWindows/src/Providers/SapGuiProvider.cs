/*
 * Finds the SAP GUI element under a screen coordinate by reaching the scripting engine through the
 * object registered as "SAPGUI". A call picks the session whose active window contains the point,
 * then descends that window's component tree: tab headers, the selected tab's content, grid cells,
 * container children and tree nodes and cells. Whenever the token is cancelled mid-walk, it
 * switches to SAP's own FindByPosition lookup. GuiWindowById can retry the session lookup until
 * ActiveGuiWindowTimeout runs out.
 */
using Microsoft.VisualBasic;
using sapfewse;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using TaskRecorder.Core.Windows.Models.SAP;

namespace TaskRecorder.Core.Windows.Providers;

public partial class SapGuiProvider
{
    /// <summary>
    /// Set by GetElementByCoordinatesAsync to the text of the searched session's active window,
    /// before the element search runs.
    /// </summary>
    public string? ActiveWindowName { get; set; }

    public SapGuiProvider() : this(null) { }
    public SapGuiProvider(int activeGuiWindowTimeoutSeconds) : this(TimeSpan.FromSeconds(activeGuiWindowTimeoutSeconds)) { }
    public SapGuiProvider(TimeSpan? activeGuiWindowTimeout)
    {
        this.ActiveGuiWindowTimeout = activeGuiWindowTimeout;
    }


    public const string SapGuiProcessName = "saplogon";

    public TimeSpan? ActiveGuiWindowTimeout { get; }

    /// <summary>
    /// Asks for the scripting object and enumerates sessions again on every read, so two reads may
    /// see different sessions.
    /// </summary>
    private IEnumerable<GuiSession> GuiSessions
        => GetAllSession(GetSapGuiROT());

    public static bool ProcessIsSap(string processName) => processName == SapGuiProcessName;

    public static int? SapGuiProcessId
    {
        get
        {
            var processes = Process.GetProcessesByName(SapGuiProcessName);
            // Only the first matching process is reported; every Process object returned is
            // disposed, since each holds a handle.
            var result = processes.Length == 0 ? (int?)null : processes[0].Id;
            for (int i = 0; i < processes.Length; i++)
            {
                processes[i].Dispose();
            }
            return result;
        }
    }

    public static object GetSapGuiROT()
    {
        const string SAP_GUI = "SAPGUI";
        try
        {
            // Any failure, including no running SAP GUI, is rethrown as a plain Exception carrying
            // the original message and stack trace.
            return Interaction.GetObject(SAP_GUI, null);
        }
        catch (Exception ex)
        {
            throw new Exception($"Sap Gui Application Is Not Installed {ex.Message}{ex.StackTrace}");
        }
    }

    private GuiSession ActiveGuiSessionByCoordinate(int x, int y)
    {
        foreach (GuiSession session in GuiSessions)
        {
            GuiFrameWindow activeWindow = session.ActiveWindow;
            Rectangle windowRectangle = new(activeWindow.ScreenLeft, activeWindow.ScreenTop, activeWindow.Width, activeWindow.Height);
            if (windowRectangle.Contains(x, y))
                return session;
        }

        // With no window containing the point, the first session is used; First throws
        // InvalidOperationException when there are no sessions.
        return GuiSessions.First();
    }

    public GuiFrameWindow GuiWindowById(int id)
    {
        var rot = GetSapGuiROT();
        // With a timeout set, the lookup is retried until it succeeds or the time runs out, and
        // the last exception is rethrown; a zero timeout still makes one attempt. Without a
        // timeout, one failure propagates at once.
        if (ActiveGuiWindowTimeout != null)
        {
            var timeout = ActiveGuiWindowTimeout.Value;
            var startTime = DateTime.UtcNow;
            Exception exception;
            do
            {
                try
                {
                    return GetAllSession(rot).ElementAt(id).ActiveWindow;
                }
                catch (Exception ex)
                {
                    exception = ex;
                    // In a do-while loop, continue jumps to the elapsed-time check, not back to
                    // the top.
                    continue;
                }
            } while (DateTime.UtcNow - startTime < timeout);
            throw exception;
        }
        else
        {
            return GetAllSession(rot).ElementAt(id).ActiveWindow;
        }
    }

    public async Task<SapGuiElement?> GetElementByCoordinatesAsync(int x, int y, CancellationToken cancellationToken = default)
    {
        // The session is chosen once; only reading its active window and the search below are
        // retried.
        var session = ActiveGuiSessionByCoordinate(x, y);
        int attempt = 0;
        int maxAttempt = 3;
        while (attempt < maxAttempt)
        {
            try
            {
                var activeWindow = session.ActiveWindow;
                ActiveWindowName = activeWindow.Text;

                // A non-visual active window has no screen bounds to search, so the result is
                // null.
                if (activeWindow is GuiVComponent root)
                {
                    return await FindElementByCoordinatesAsync(x, y, root, cancellationToken);
                }
                else
                {
                    return null;
                }
            }
            catch (COMException ex) when (ex.HResult is -2147483638)
            {
                await Task.Delay(250);
                attempt++;
                continue;
            }
        }

        return null;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first branch that matches decides the result. Null
    /// means the point is outside this component, so the caller goes on to the next sibling.
    /// </summary>
    private async Task<SapGuiElement?> FindElementByCoordinatesAsync(int x, int y, GuiVComponent rootElement, CancellationToken cancellationtoken)
    {
        // Tab headers are tested before the strip's own bounds, so a click on a header returns
        // that tab rather than its content.
        if (rootElement is GuiTabStrip tabStrip)
        {
            foreach (var tab in tabStrip.Children.Cast<GuiVComponent>())
            {
                if (cancellationtoken.IsCancellationRequested)
                {
                    // On cancellation the walk stops and the session's position lookup is used
                    // instead, so a result can still come back.
                    return GetElementByCoordinateInSession(x, y);
                }

                var windowRectangle = new Rectangle(tab.ScreenLeft, tab.ScreenTop, tab.Width, tab.Height);
                if (windowRectangle.Contains(x, y))
                {
                    return new SapGuiVComponentElement(tab);
                }
            }
        }

        if (cancellationtoken.IsCancellationRequested)
        {
            return GetElementByCoordinateInSession(x, y);
        }

        if (rootElement is GuiTab currentTab)
        {
            var parentTabStrip = (GuiTabStrip)currentTab.Parent;

            // Only the selected tab is descended into; an unselected tab continues to the generic
            // checks below.
            if (currentTab.Id == parentTabStrip.SelectedTab.Id)
            {
                IEnumerator tabChildren = ((IEnumerable)currentTab.Children).GetEnumerator();
                // Only the first child of the tab is searched, as its content.
                tabChildren.MoveNext();
                var connectedElement = (GuiVComponent)tabChildren.Current;
                return await FindElementByCoordinatesAsync(x, y, connectedElement, cancellationtoken);
            }
        }

        if (cancellationtoken.IsCancellationRequested)
        {
            return GetElementByCoordinateInSession(x, y);
        }

        var elementRectangle = new Rectangle(rootElement.ScreenLeft, rootElement.ScreenTop, rootElement.Width, rootElement.Height);

        if (!elementRectangle.Contains(x, y))
        {
            return null;
        }

        // A box never matches, even when it covers the point, so the search continues with the
        // box's siblings.
        if (rootElement is GuiBox)
        {
            return null;
        }

        if (rootElement is GuiGridView grid)
        {
            var gridElement = new SapGuiGridElement(grid);
            // The first visible cell containing the point wins; if none does, the grid itself is
            // returned.
            foreach (var cell in gridElement.VisibleCells)
            {
                if (cancellationtoken.IsCancellationRequested)
                {
                    return GetElementByCoordinateInSession(x, y);
                }

                if (cell.GetRectangle().Contains(x, y))
                {
                    return cell;
                }
            }
            return gridElement;
        }

        if (rootElement is GuiVContainer container)
        {
            // Children are searched in order, and the first non-null result is returned; when none
            // matches, the tree and parse steps below still run.
            foreach (var containerChild in container.Children.Cast<GuiVComponent>())
            {
                if (cancellationtoken.IsCancellationRequested)
                {
                    return GetElementByCoordinateInSession(x, y);
                }

                var foundResult = await FindElementByCoordinatesAsync(x, y, containerChild, cancellationtoken);
                if (foundResult != null)
                {
                    return foundResult;
                }
            }
        }

        if (rootElement is GuiTree tree)
        {
            var treeElement = new SapGuiTreeElement(tree);
            SapGuiTreeNodeElement? node = null;
            // Only the first node whose rectangle holds the point is used; the result narrows to
            // one of its cells when possible, else that node, else the whole tree.
            foreach (var treeNodeElement in treeElement.GetChildElements().Cast<SapGuiTreeNodeElement>())
            {
                if (treeNodeElement.GetRectangle().Contains(x, y))
                {
                    node = treeNodeElement;
                    break;
                }
            }
            if (node == null)
            {
                return treeElement;
            }

            foreach (var childCell in node.GetChildElements().Cast<SapGuiTreeCellElement>())
            {
                if (childCell.GetRectangle().Contains(x, y))
                {
                    return childCell;
                }
            }

            return node;
        }

        // The return value is ignored; the result is whatever TryParse writes, which may be null.
        SapGuiElement.TryParse(rootElement, out var element);
        return element;
    }

    private SapGuiElement? GetElementByCoordinateInSession(int x, int y)
    {
        try
        {
            var session = ActiveGuiSessionByCoordinate(x, y);
            // SAP's own hit test. Its first item must be a non-empty id string, which FindById
            // then resolves.
            var allObjectsUnderPoint = session.FindByPosition(x, y);
            if (allObjectsUnderPoint is not null)
            {
                if (allObjectsUnderPoint.Item(0) is string element_id && !string.IsNullOrEmpty(element_id))
                {
                    SapGuiElement.TryParse(session.FindById(allObjectsUnderPoint.Item(0).ToString()), out var element);
                    return element;
                }
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    static readonly Regex SessionIndex = new Regex(@"(?<=ses\[)\d+");
}
