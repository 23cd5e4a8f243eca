using System.Drawing;
using System.Text;

using FlaUI.Core.Exceptions;

using TaskRecorder.Core.Windows.Abstract.External;
using TaskRecorder.Shared.Enums;

using Accessibility;

namespace TaskRecorder.Core.Windows.Models;

/// <summary>
///     Represents a user interface element accessible through Microsoft Active Accessibility (MSAA).
/// </summary>
public sealed class MSAAElement
{

    /// <summary>
    ///     Role System Title Bar
    /// </summary>
    private const uint RoleSystemTitleBar = 0x1;

    /// <summary>
    ///     Role System Menu Bar
    /// </summary>
    private const uint RoleSystemMenuBar = 0x2;

    /// <summary>
    ///     Role System Scroll Bar
    /// </summary>
    private const uint RoleSystemScrollBar = 0x3;

    /// <summary>
    ///     Role System Grip
    /// </summary>
    private const uint RoleSystemGrip = 0x4;

    /// <summary>
    ///     Role System Sound
    /// </summary>
    private const uint RoleSystemSound = 0x5;

    /// <summary>
    ///     Role System Cursor
    /// </summary>
    private const uint RoleSystemCursor = 0x6;

    /// <summary>
    ///     Role System Caret
    /// </summary>
    private const uint RoleSystemCaret = 0x7;

    /// <summary>
    ///     Role System Alert
    /// </summary>
    private const uint RoleSystemAlert = 0x8;

    /// <summary>
    ///     Role System Window
    /// </summary>
    private const uint RoleSystemWindow = 0x9;

    /// <summary>
    ///     Role System Client
    /// </summary>
    private const uint RoleSystemClient = 0x0A;

    /// <summary>
    ///     Role System Menu Popup
    /// </summary>
    private const uint RoleSystemMenuPopup = 0x0B;

    /// <summary>
    ///     Role System Menu Item
    /// </summary>
    private const uint RoleSystemMenuItem = 0x0C;

    /// <summary>
    ///     Role System Tool Tip
    /// </summary>
    private const uint RoleSystemToolTip = 0x0D;

    /// <summary>
    ///     Role System Application
    /// </summary>
    private const uint RoleSystemApplication = 0x0E;

    /// <summary>
    ///     Role System Document
    /// </summary>
    private const uint RoleSystemDocument = 0x0F;

    /// <summary>
    ///     Role System Pane
    /// </summary>
    private const uint RoleSystemPane = 0x10;

    /// <summary>
    ///     Role System Chart
    /// </summary>
    private const uint RoleSystemChart = 0x11;

    /// <summary>
    ///     Role System Dialog
    /// </summary>
    private const uint RoleSystemDialog = 0x12;

    /// <summary>
    ///     Role System Border
    /// </summary>
    private const uint RoleSystemBorder = 0x13;

    /// <summary>
    ///     Role System Grouping
    /// </summary>
    private const uint RoleSystemGrouping = 0x14;

    /// <summary>
    ///     Role System Separator
    /// </summary>
    private const uint RoleSystemSeparator = 0x15;

    /// <summary>
    ///     Role System Toolbar
    /// </summary>
    private const uint RoleSystemToolBar = 0x16;

    /// <summary>
    ///     Role System Statusbar
    /// </summary>
    private const uint RoleSystemStatusBar = 0x17;

    /// <summary>
    ///     Role System Table
    /// </summary>
    private const uint RoleSystemTable = 0x18;

    /// <summary>
    ///     Role System Column Header
    /// </summary>
    private const uint RoleSystemColumnHeader = 0x19;

    /// <summary>
    ///     Role System Row Header
    /// </summary>
    private const uint RoleSystemRowHeader = 0x1A;

    /// <summary>
    ///     Role System Column
    /// </summary>
    private const uint RoleSystemColumn = 0x1B;

    /// <summary>
    ///     Role System Row
    /// </summary>
    private const uint RoleSystemRow = 0x1C;

    /// <summary>
    ///     Role System Cell
    /// </summary>
    private const uint RoleSystemCell = 0x1D;

    /// <summary>
    ///     Role System Link
    /// </summary>
    private const uint RoleSystemLink = 0x1E;

    /// <summary>
    ///     Role System Help Balloon
    /// </summary>
    private const uint RoleSystemHelpBalloon = 0x1F;

    /// <summary>
    ///     Role System Character
    /// </summary>
    private const uint RoleSystemCharacter = 0x20;

    /// <summary>
    ///     Role System List
    /// </summary>
    private const uint RoleSystemList = 0x21;

    /// <summary>
    ///     Role System List Item
    /// </summary>
    private const uint RoleSystemListItem = 0x22;

    /// <summary>
    ///     Role System Outline
    /// </summary>
    private const uint RoleSystemOutline = 0x23;

    /// <summary>
    ///     Role System Outline item
    /// </summary>
    private const uint RoleSystemOutlineItem = 0x24;

    /// <summary>
    ///     Role System Page Tab
    /// </summary>
    private const uint RoleSystemPageTab = 0x25;

    /// <summary>
    ///     Role System Properties Page
    /// </summary>
    private const uint RoleSystemPropertyPage = 0x26;

    /// <summary>
    ///     Role System Indicator
    /// </summary>
    private const uint RoleSystemIndicator = 0x27;

    /// <summary>
    ///     Role System Graphic
    /// </summary>
    private const uint RoleSystemGraphic = 0x28;

    /// <summary>
    ///     Role System Static Text
    /// </summary>
    private const uint RoleSystemStaticText = 0x29;

    /// <summary>
    ///     Role System Text
    /// </summary>
    private const uint RoleSystemText = 0x2A;

    /// <summary>
    ///     Role System Push Button
    /// </summary>
    private const uint RoleSystemPushButton = 0x2B;

    /// <summary>
    ///     Role System Check Button
    /// </summary>
    private const uint RoleSystemCheckButton = 0x2C;

    /// <summary>
    ///     Role System Radio Button
    /// </summary>
    private const uint RoleSystemRadioButton = 0x2D;

    /// <summary>
    ///     Role System Combo Box
    /// </summary>
    private const uint RoleSystemComboBox = 0x2E;

    /// <summary>
    ///     Role System Drop List
    /// </summary>
    private const uint RoleSystemDropList = 0x2F;

    /// <summary>
    ///     Role System Progress Bar
    /// </summary>
    private const uint RoleSystemProgressBar = 0x30;

    /// <summary>
    ///     Role System Dial
    /// </summary>
    private const uint RoleSystemDial = 0x31;

    /// <summary>
    ///     Role System Hot key field
    /// </summary>
    private const uint RoleSystemHotKeyField = 0x32;

    /// <summary>
    ///     Role System Slider
    /// </summary>
    private const uint RoleSystemSlider = 0x33;

    /// <summary>
    ///     Role system Spin Button
    /// </summary>
    private const uint RoleSystemSpinButton = 0x34;

    /// <summary>
    ///     Role System Diagram
    /// </summary>
    private const uint RoleSystemDiagram = 0x35;

    /// <summary>
    ///     Role System Animation
    /// </summary>
    private const uint RoleSystemAnimation = 0x36;

    /// <summary>
    ///     Role System Equation
    /// </summary>
    private const uint RoleSystemEquation = 0x37;

    /// <summary>
    ///     Role System Button Drop Down
    /// </summary>
    private const uint RoleSystemButtonDropDown = 0x38;

    /// <summary>
    ///     Role System Button Menu
    /// </summary>
    private const uint RoleSystemButtonMenu = 0x39;

    /// <summary>
    ///     Role System Button Drop Down Grid
    /// </summary>
    private const uint RoleSystemButtonDropDownGrid = 0x3A;

    /// <summary>
    ///     Role System White Space
    /// </summary>
    private const uint RoleSystemWhiteSpace = 0x3B;

    /// <summary>
    ///     Role System Page Tab List
    /// </summary>
    private const uint RoleSystemPageTabList = 0x3C;

    /// <summary>
    ///     Role System Clock
    /// </summary>
    private const uint RoleSystemClock = 0x3D;

    /// <summary>
    ///     Role System Split Button
    /// </summary>
    private const uint RoleSystemSplitButton = 0x3E;

    /// <summary>
    ///     Role System IP Address
    /// </summary>
    private const uint RoleSystemIpAddress = 0x3F;

    /// <summary>
    ///     Outline Button
    /// </summary>
    private const uint RoleSystemOutlineButton = 0x40;

    /// <summary>
    /// Throughout this class, an element whose _accessible string form parses as a uint is a simple
    /// child. Queries about it go to _accParent, with _accessible passed as the child argument. Any
    /// other element answers for itself with child id 0 (CHILDID_SELF).
    /// </summary>
    private readonly IAccessible _accessible;
    private readonly IAccessible _accParent;
    private MSAAElement _parent;
    private List<MSAAElement> _children;
    /// <summary>
    /// Nullable so that a zero handle can be cached as well. After the first read the handle is
    /// never looked up again.
    /// </summary>
    private nint? _nativeWindowHandle;
    private string _className;
    /// <summary>
    /// Name returns this field whenever it is not null, so any value assigned here overrides the
    /// computed name.
    /// </summary>
    public string _name;
    private string _realName;

    /// <summary>
    /// Used for children created by FindAllChildren. The parent must not be null. No upward MSAA
    /// query is made here because the parent wrapper already exists.
    /// </summary>
    private MSAAElement(IAccessible accessible, MSAAElement parent)
    {
        _accessible = accessible;
        _accParent = parent._accessible;
        Parent = parent;
    }

    /// <summary>
    /// Builds the whole ancestor chain eagerly, because each new parent wrapper runs this
    /// constructor again. If reading accParent throws, Parent and _accParent stay null and the
    /// element behaves as a root.
    /// </summary>
    public MSAAElement(IAccessible accessible)
    {
        _accessible = accessible;

        try
        {
            if (_accessible.accParent != null)
            {
                _accParent = (IAccessible)_accessible.accParent;
                Parent = new MSAAElement(_accParent);
            }
        }
        catch
        {
            // Ignore the exception
        }
    }

    #region PROPERTIES

    /// <summary>
    ///     Gets a value indicating whether the element can receive keyboard focus.
    /// </summary>
    public bool IsFocusable => State.Contains(Win32MSAA.Focusable);

    /// <summary>
    ///     Gets a value indicating whether the element is selected.
    /// </summary>
    public bool IsSelected => State.Contains(Win32MSAA.Selected);

    /// <summary>
    ///     Gets a description of the current state of the Microsoft Active Accessibility (MSAA) element.
    /// </summary>
    public string State => Win32MSAA.GetStateText(_accessible, _accParent);

    /// <summary>
    ///     Gets a value indicating whether the element is enabled.
    /// </summary>
    public bool IsEnabled => !Win32MSAA.GetStateText(_accessible, _accParent).Contains(Win32MSAA.Unavailable);

    /// <summary>
    ///     Gets a value indicating whether the MSAA element is invisible or not.
    /// </summary>
    public bool IsOffscreen => Win32MSAA.GetStateText(_accessible, _accParent).Contains(Win32MSAA.Invisible);

    /// <summary>
    ///     Gets the type of the MSAA element.
    /// </summary>
    /// <returns></returns>
    public AccessibleUIItemType ControlType => GetRole(GetRoleId());

    /// <summary>
    ///     Gets the index of the current item among its siblings. If the item has no parent or no sibling
    ///     with the same bounding rectangle is found, the index is -1.
    /// </summary>
    /// <returns></returns>
    public int IndexInParent
    {
        // Siblings are fresh wrappers, so they cannot be matched by identity. The first sibling
        // with equal bounds wins, which means siblings with identical bounds (for example both
        // Rectangle.Empty) all report the lower index.
        get
        {
            // If there's no parent, return -1
            if (Parent == null)
            {
                return -1;
            }

            // A simple child always has an empty Children list, so a simple-child parent yields
            // -1.
            List<MSAAElement> siblings = Parent.Children;

            for (int i = 0; i < siblings.Count; i++)
            {
                if (BoundingRectangle == siblings[i].BoundingRectangle)
                    return i;
            }
            return -1;
        }
    }

    /// <summary>
    ///     Gets the native window handle (HWND) of the Microsoft Active Accessibility (MSAA) element.
    /// </summary>
    public nint NativeWindowHandle
    {
        get
        {
            // A simple child has no window of its own and reports the window of _accParent. A null
            // _accessible is read as "0", so it takes the same path when _accParent is set.
            if (_nativeWindowHandle != null)
            {
                return _nativeWindowHandle.Value;
            }

            nint hwnd = nint.Zero;
            uint pvarChild = 0;

            if (uint.TryParse(_accessible?.ToString() ?? "0", out pvarChild) && _accParent != null)
            {
                Win32MSAA.WindowFromAccessibleObject(_accParent, ref hwnd);
                _nativeWindowHandle = hwnd;
            }
            else
            {
                Win32MSAA.WindowFromAccessibleObject(_accessible, ref hwnd);
                _nativeWindowHandle = hwnd;
            }

            return _nativeWindowHandle.Value;
        }
    }

    /// <summary>
    ///     Gets the bounding rectangle of the Microsoft Active Accessibility (MSAA) element.
    /// </summary>
    public Rectangle BoundingRectangle
    {
        get
        {
            try
            {
                int pxLeft = 0;
                int pyTop = 0;
                int pcxWidth = 0;
                int pcyHeight = 0;

                // Any failure yields Rectangle.Empty, which GetClickablePoint treats as "no
                // clickable point". A simple child without _accParent also ends up Empty, because
                // the call is skipped and the out values stay zero.
                if (uint.TryParse(_accessible.ToString(), out var pvarChild))
                {
                    _accParent?.accLocation(out pxLeft, out pyTop, out pcxWidth, out pcyHeight, _accessible);
                }
                else
                {
                    _accessible.accLocation(out pxLeft, out pyTop, out pcxWidth, out pcyHeight, 0);
                }

                return new Rectangle(pxLeft, pyTop, pcxWidth, pcyHeight);
            }
            catch
            {
                return Rectangle.Empty;
            }
        }
    }

    /// <summary>
    ///     Gets the textual information associated with the current Microsoft Active Accessibility (MSAA) object.
    /// </summary>
    public string Text
    {
        get
        {
            string value;

            // Falls back to the empty string on failure and for a simple child without a parent,
            // so callers can test the result with IsNullOrWhiteSpace.
            if (uint.TryParse(_accessible.ToString(), out uint child))
            {
                try
                {
                    value = (_accParent != null) ? _accParent.get_accValue(_accessible) : String.Empty;
                }
                catch
                {
                    value = String.Empty;
                }
            }
            else
            {
                try
                {
                    value = _accessible.get_accValue(0);
                }
                catch
                {
                    value = String.Empty;
                }
            }

            return value;
        }
    }

    /// <summary>
    ///     Gets the parent of the Microsoft Active Accessibility (MSAA) object.
    /// </summary>
    public MSAAElement Parent
    {
        get
        {
            // A parent whose window class is "#32769" is reported as null. Upward walks in
            // IndexInParent and GetXPathToElement therefore stop below it.
            if (_parent != null)
            {
                if (!string.IsNullOrWhiteSpace(_parent.ClassName) && _parent.ClassName == "#32769")
                    return null;
                return _parent;
            }

            return null;
        }
        set => _parent = value;
    }

    /// <summary>
    ///     Gets the class name for the current Microsoft Active Accessibility (MSAA) object.
    /// </summary>
    public string ClassName
    {
        get
        {
            if (_className != null)
            {
                return _className;
            }

            // Cached after the first read, including the empty string for an element without a
            // window. The 256-character buffer bounds the name that is copied.
            if (NativeWindowHandle != nint.Zero)
            {
                StringBuilder className = new StringBuilder(256);
                Win32MSAA.GetClassName(NativeWindowHandle, className, className.Capacity);
                _className = className.ToString();
            }
            else
            {
                _className = string.Empty;
            }

            return _className;
        }
    }

    /// <summary>
    ///     Gets the name of the Microsoft Active Accessibility (MSAA) object.
    ///     For a simple child element, the name is its control type followed by an underscore and its child id.
    /// </summary>
    public string Name
    {
        get
        {
            if (_name != null)
            {
                return _name;
            }

            uint pvarChild;
            if (uint.TryParse(_accessible.ToString(), out pvarChild))
            {
                try
                {
                    // Simple children are named from their role and child id instead of their
                    // accessible name. For example, a push button with child id 3 becomes
                    // "PUSH_BUTTON_3". RealName keeps the accessible name.
                    _name = $"{ControlType}_{pvarChild}";
                }
                catch
                {
                    _name = string.Empty;
                }
            }
            else
            {
                try
                {
                    _name = _accessible.get_accName(0);
                }
                catch
                {
                    _name = string.Empty;
                }
            }

            return _name;
        }
    }

    /// <summary>
    ///     Gets the name of the Microsoft Active Accessibility (MSAA) object.
    /// </summary>
    public string RealName
    {
        get
        {
            if (_realName != null)
            {
                return _realName;
            }

            // This is the accessible name itself, without the synthesized fallback that Name uses
            // for simple children.
            if (uint.TryParse(_accessible.ToString(), out uint pvarChild))
            {
                try
                {
                    _realName = (_accParent != null) ? _accParent.get_accName(_accessible) : string.Empty;
                }
                catch
                {
                    _realName = string.Empty;
                }
            }
            else
            {
                try
                {
                    _realName = _accessible.get_accName(0);
                }
                catch
                {
                    _realName = string.Empty;
                }
            }

            return _realName;
        }
    }

    /// <summary>
    ///     Gets the child elements of the Microsoft Active Accessibility (MSAA) object.
    /// </summary>
    public List<MSAAElement> Children
    {
        // Built on first read and then kept. Setting null makes the next read query MSAA again.
        get => _children ?? (_children = FindAllChildren());
        set => _children = value;
    }

    #endregion

    #region PUBLIC METHODS

    /// <summary>
    ///     Gets a clickable point on the MSAA element.
    /// </summary>
    /// <returns></returns>
    /// <exception cref="NoClickablePointException"></exception>
    public Point GetClickablePoint()
    {
        Rectangle rect = BoundingRectangle;
        if (rect == Rectangle.Empty)
        {
            throw new NoClickablePointException();
        }

        // Centre of the bounds using integer division, e.g. (100, 200, 51, 20) gives (125, 210).
        return new Point(rect.X + (rect.Width / 2), rect.Y + (rect.Height / 2));
    }

    /// <summary>
    ///     Tries to get a clickable point on the MSAA element.
    /// </summary>
    /// <param name="point"></param>
    /// <returns></returns>
    public bool TryGetClickablePoint(out Point point)
    {
        point = new Point();
        Rectangle rect = BoundingRectangle;
        if (rect == Rectangle.Empty)
        {
            return false;
        }

        point.X = rect.X + (rect.Width / 2);
        point.Y = rect.Y + (rect.Height / 2);
        return true;
    }

    /// <summary>
    ///     Draws a highlight around the MSAA element.
    /// </summary>
    /// <param name="milliseconds"></param>
    public void DrawHighlight(int milliseconds)
    {
        // WPF windows need an STA thread, so the highlight runs on its own thread and this method
        // returns at once.
        Thread highlightThread = new Thread(() =>
        {
            System.Windows.Window highlightWindow = new System.Windows.Window
            {
                ShowInTaskbar = false,
                WindowStyle = System.Windows.WindowStyle.None,
                AllowsTransparency = true,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = System.Windows.Media.Brushes.DarkOrange,
                BorderThickness = new System.Windows.Thickness(2)
            };
            Rectangle boundingRectangle = BoundingRectangle;
            // The window is grown by 2 on each side so the 2-pixel border sits just outside the
            // element. For example, bounds (100, 50, 80, 20) give a window at (98, 48) sized 84 x
            // 24.
            highlightWindow.Left = boundingRectangle.X - 2;
            highlightWindow.Top = boundingRectangle.Y - 2;
            highlightWindow.Width = boundingRectangle.Width + 4;
            highlightWindow.Height = boundingRectangle.Height + 4;
            highlightWindow.Show();
            // Zero or negative durations fall back to one second.
            if (milliseconds > 0)
            {
                System.Threading.Thread.Sleep(milliseconds);
            }
            else
            {
                System.Threading.Thread.Sleep(1000);
            }

            highlightWindow.Close();
        });

        highlightThread.TrySetApartmentState(ApartmentState.STA);
#pragma warning disable CA1416
        highlightThread.Start();
#pragma warning restore CA1416
    }

    /// <summary>
    ///     Invokes the default action of the Microsoft Active Accessibility (MSAA) element.
    /// </summary>
    public bool Invoke()
    {
        bool invoked = false;
        // Returns false only when the MSAA call throws.
        if (uint.TryParse(_accessible.ToString(), out uint _))
        {
            try
            {
                _accParent?.accDoDefaultAction(_accessible);
                invoked = true;
            }
            catch
            {
                invoked = false;
            }
        }
        else
        {
            try
            {
                _accessible.accDoDefaultAction(0);
                invoked = true;
            }
            catch
            {
                invoked = false;
            }
        }

        return invoked;
    }

    /// <summary>
    ///     Gets the XPath to the current element.
    /// </summary>
    /// <returns></returns>
    public string GetXPathToElement()
    {
        // Build a stack with the hierarchy of elements in order to end up with the fisrt element at top as we start from the child
        MSAAElement currentElement = this;
        // Ancestors are pushed from this element upward and popped root first, so the path reads
        // from the topmost reported ancestor down to this element.
        Stack<MSAAElement> hierarchyStack = new Stack<MSAAElement>();
        while (currentElement != null)
        {
            hierarchyStack.Push(currentElement);
            // Move up the hierarchy
            currentElement = currentElement.Parent;
        }

        // Using a string builder is often more performant than doing string concatenation
        StringBuilder xPathBuilder = new();
        while (hierarchyStack.TryPop(out MSAAElement element))
        {
            AddElementXPath(xPathBuilder, element);
        }

        // Return full xpath
        return xPathBuilder.ToString();
    }

    private static string XPathLiteral(string value)
    {
        if (!value.Contains('\''))
            return $"'{value}'";
        if (!value.Contains('"'))
            return $"\"{value}\"";
        return "concat('" + value.Replace("'", "',\"'\",'") + "')";
    }

    private void AddElementXPath(StringBuilder builder, MSAAElement element)
    {
        // Control is necessary for Xpath to work and correctly identify different elements
        builder.Append($"/{element.GetRole(element.GetRoleId())}[")
            .Append($"@ControlType='{element.GetRole(element.GetRoleId())}'")
            .Append($" and @IndexInParent='{element.IndexInParent}'");

        // Class names starting with '#' are left out of the step.
        if (!string.IsNullOrWhiteSpace(element.ClassName) && !element.ClassName.StartsWith('#'))
        {
            builder.Append($" and @ClassName='{element.ClassName}'");
        }

        if (!string.IsNullOrWhiteSpace(element.Name))
        {
            builder.Append($" and @Name={XPathLiteral(element.Name)}");
        }

        // A zero handle, meaning no window was found, omits the attribute.
        if (element.NativeWindowHandle != nint.Zero)
        {
            builder.Append($" and @NativeWindowHandle='{element.NativeWindowHandle}'");
        }

        builder.Append($" and @IsEnabled='{element.IsEnabled}'");
        builder.Append($" and @IsOffscreen='{element.IsOffscreen}'");

        if (!string.IsNullOrWhiteSpace(element.Text))
        {
            builder.Append($" and @Text={XPathLiteral(element.Text)}");
        }

        builder.Append($" and @IsFocusable='{element.IsFocusable}'");
        builder.Append($" and @IsSelected='{element.IsSelected}'");

        builder.Append(']');
    }

    /// <summary>
    ///     Sets the focus to the Microsoft Active Accessibility (MSAA) element.
    /// </summary>
    public void TrySetFocus()
    {
        // Failures are swallowed, and nothing reports whether focus actually moved.
        if (uint.TryParse(_accessible.ToString(), out uint _))
        {
            try
            {
                // 1 is the constant for the SELFLAG_TAKEFOCUS flag
                _accParent?.accSelect(1, _accessible);
            }
            catch
            {
            }
        }
        else
        {
            try
            {
                _accessible.accSelect(1, 0);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    ///     Tries to get the process id of the process running the MSAA element.
    /// </summary>
    /// <param name="elementProcessId"></param>
    /// <returns></returns>
    public bool TryGetProcessId(out int elementProcessId)
    {
        Win32MSAA.GetWindowThreadProcessId(NativeWindowHandle, out uint pid);
        elementProcessId = (int)pid;
        // Only a positive pid counts as found.
        return elementProcessId > 0;
    }

    /// <summary>
    /// Mouse Left Click on the MSAA element.
    /// </summary>
    public void LeftClick()
    { 
        // The cursor is moved first and its actual position is read back, so the click lands
        // wherever the system placed the cursor. An element without bounds is silently not
        // clicked.
        if(TryGetClickablePoint(out Point clickablePoint))
        {
            System.Windows.Forms.Cursor.Position = clickablePoint;
            Win32MSAA.MouseLeftClick(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);
        }
    }

    /// <summary>
    /// Mouse Right Click on the MSAA element.
    /// </summary>
    public void RightClick()
    { 
        if(TryGetClickablePoint(out Point clickablePoint))
        {
            System.Windows.Forms.Cursor.Position = clickablePoint;
            Win32MSAA.MouseRightClick(System.Windows.Forms.Cursor.Position.X, System.Windows.Forms.Cursor.Position.Y);
        }
    }

    /// <summary>
    /// Mouse vertical scroll on the MSAA element.
    /// </summary>
    /// <param name="percentage"></param>
    public void VerticalScroll(double percentage)
    {
        // Passes the element's window handle, which for a simple child is the parent's window.
        Win32MSAA.MouseScroll(percentage, NativeWindowHandle, false);
    }

    /// <summary>
    /// Mouse horizontal scroll on the MSAA element.
    /// </summary>
    /// <param name="percentage"></param>
    public void HorizontalScroll(double percentage)
    {
        Win32MSAA.MouseScroll(percentage, NativeWindowHandle, true);
    }

    #endregion

    #region PRIVATE PROPERTIES

    private List<MSAAElement> FindAllChildren()
    {
        var result = new List<MSAAElement>();

        // If it's not a real element, return the empty list.
        uint pvarChild;
        // A simple child, or a null _accessible read as "0", has no children of its own.
        if (uint.TryParse(_accessible?.ToString() ?? "0", out pvarChild))
        {
            return result;
        }

        var foundChildren = GetAccessibleChildren(_accessible);
        foreach (IAccessible child in foundChildren)
        {
            MSAAElement element = new MSAAElement(child, this);
            result.Add(element);
        }

        return result;
    }

    #endregion

    #region HELPER METHODS

    /// <summary>
    ///     Convert role ID to role name.
    /// </summary>
    /// <returns></returns>
    private AccessibleUIItemType GetRole(uint roleId)
    {
        // Ids match the RoleSystem constants above. Several enum names differ from those roles:
        // 0x2A gives EDIT, 0x2C gives TOGGLE_BUTTON and 0x38 gives DROP_LIST. Unknown ids map to
        // NONE. These names appear in XPath steps, so remapping a role changes the locators
        // recorded with it.
        switch (roleId)
        {
            case 0x0A:
                return AccessibleUIItemType.CLIENT;
            case 0x2E:
                return AccessibleUIItemType.COMBO_BOX;
            case 0x12:
                return AccessibleUIItemType.DIALOG;
            case 0x38:
                return AccessibleUIItemType.DROP_LIST;
            case 0x2A:
                return AccessibleUIItemType.EDIT;
            case 0x29:
                return AccessibleUIItemType.STATIC_TEXT;
            case 0x3A:
                return AccessibleUIItemType.DROP_DOWN_BUTTON_GRID;
            case 0x22:
                return AccessibleUIItemType.LIST_ITEM;
            case 0x21:
                return AccessibleUIItemType.LIST;
            case 0x02:
                return AccessibleUIItemType.MENU_BAR;
            case 0x0C:
                return AccessibleUIItemType.MENU_ITEM;
            case 0x25:
                return AccessibleUIItemType.TAB;
            case 0x10:
                return AccessibleUIItemType.PANE;
            case 0x26:
                return AccessibleUIItemType.PROPERTY_PAGE;
            case 0x2B:
                return AccessibleUIItemType.PUSH_BUTTON;
            case 0x3E:
                return AccessibleUIItemType.SPLIT_BUTTON;
            case 0x01:
                return AccessibleUIItemType.TITLE_BAR;
            case 0x16:
                return AccessibleUIItemType.TOOL_BAR;
            case 0x09:
                return AccessibleUIItemType.WINDOW;
            case 0x03:
                return AccessibleUIItemType.SCROLL_BAR;
            case 0x04:
                return AccessibleUIItemType.SIZE_GRIP;
            case 0x0B:
                return AccessibleUIItemType.MENU_POPUP;
            case 0x15:
                return AccessibleUIItemType.SEPARATOR_ITEM;
            case 0x33:
                return AccessibleUIItemType.SLIDER;
            case 0x27:
                return AccessibleUIItemType.INDICATOR;
            case 0x3C:
                return AccessibleUIItemType.TAB_LIST;
            case 0x28:
                return AccessibleUIItemType.GRAPHIC;
            case 0x1E:
                return AccessibleUIItemType.LINK;
            case 0x2C:
                return AccessibleUIItemType.TOGGLE_BUTTON;
            case 0x05:
                return AccessibleUIItemType.SOUND;
            case 0x06:
                return AccessibleUIItemType.CURSOR;
            case 0x07:
                return AccessibleUIItemType.CARET;
            case 0x08:
                return AccessibleUIItemType.ALERT;
            case 0x0D:
                return AccessibleUIItemType.TOOL_TIP;
            case 0x0E:
                return AccessibleUIItemType.APPLICATION;
            case 0x0F:
                return AccessibleUIItemType.DOCUMENT;
            case 0x11:
                return AccessibleUIItemType.CHART;
            case 0x13:
                return AccessibleUIItemType.BORDER;
            case 0x14:
                return AccessibleUIItemType.GROUPING;
            case 0x17:
                return AccessibleUIItemType.STATUSBAR;
            case 0x18:
                return AccessibleUIItemType.TABLE;
            case 0x19:
                return AccessibleUIItemType.COLUMN_HEADER;
            case 0x1A:
                return AccessibleUIItemType.ROW_HEADER;
            case 0x1B:
                return AccessibleUIItemType.COLUMN;
            case 0x1C:
                return AccessibleUIItemType.ROW;
            case 0x1D:
                return AccessibleUIItemType.CELL;
            case 0x1F:
                return AccessibleUIItemType.HELPBALLOON;
            case 0x20:
                return AccessibleUIItemType.CHARACTER;
            case 0x23:
                return AccessibleUIItemType.OUTLINE;
            case 0x24:
                return AccessibleUIItemType.OUTLINE_ITEM;
            case 0x2D:
                return AccessibleUIItemType.RADIO_BUTTON;
            case 0x2F:
                return AccessibleUIItemType.DROP_DOWN_LIST;
            case 0x30:
                return AccessibleUIItemType.PROGRESS_BAR;
            case 0x31:
                return AccessibleUIItemType.DIAL;
            case 0x32:
                return AccessibleUIItemType.HOT_KEY_FIELD;
            case 0x34:
                return AccessibleUIItemType.SPIN_BUTTON;
            case 0x35:
                return AccessibleUIItemType.DIAGRAM;
            case 0x36:
                return AccessibleUIItemType.ANIMATION;
            case 0x37:
                return AccessibleUIItemType.EQUATION;
            case 0x39:
                return AccessibleUIItemType.DROP_DOWN_BUTTON_MENU;
            case 0x3B:
                return AccessibleUIItemType.WHITE_SPACE;
            case 0x3D:
                return AccessibleUIItemType.CLOCK;
            case 0x3F:
                return AccessibleUIItemType.IP_ADDRESS;
            case 0x40:
                return AccessibleUIItemType.OUTLINE_BUTTON;
            default:
                return AccessibleUIItemType.NONE;
        }
    }

    /// <summary>
    ///     Get the role ID for the MSAA element.
    /// </summary>
    /// <returns></returns>
    private uint GetRoleId()
    {
        uint roleId;

        try
        {
            // Convert.ToUInt32 of null is 0. A simple child without _accParent therefore gets role
            // 0, like a failed call, and maps to NONE.
            roleId = uint.TryParse(_accessible.ToString(), out uint _)
                ? Convert.ToUInt32(_accParent?.get_accRole(_accessible))
                : Convert.ToUInt32(_accessible.get_accRole(0));
        }
        catch
        {
            roleId = 0;
        }

        return roleId;
    }

    /// <summary>
    ///     Gets the child elements of the Microsoft Active Accessibility (MSAA) object.
    /// </summary>
    /// <param name="objAccessible"></param>
    /// <returns></returns>
    private IAccessible[] GetAccessibleChildren(IAccessible objAccessible)
    {
        int childCount = 0;

        try
        {
            // A failing count yields an empty array, and AccessibleChildren is not called.
            childCount = objAccessible.accChildCount;
        }
        catch
        {
            childCount = 0;
        }

        IAccessible[] objChildren = new IAccessible[childCount];
        int obtainedChildren = 0;

        /*
        AccessibleChildren() API calls Win32 function AccessibleChildren() - which gets all AccessibleObjects contained
        within a parent AccessibleObject
        */
        if (childCount != 0)
        {
            TaskRecorder.Core.Windows.Abstract.External.Win32MSAA.AccessibleChildren(objAccessible, 0, childCount, objChildren, ref obtainedChildren);
        }

        return objChildren.Where(c => c != null).ToArray();
    }

    #endregion
}
