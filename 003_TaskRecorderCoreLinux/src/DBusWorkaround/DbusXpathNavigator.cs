/*
 * Presents one LinuxApplication's accessibility tree, reached over D-Bus, as an XPath document so
 * that XPath queries can find UI elements. Each element node is an IAccessible: its XML name is
 * its role name, and its text value is its accessible name. Every element exposes the same three
 * attributes: Name, AccessibleId and Index. The only navigation state is the current element and
 * an attribute index, where -1 means the navigator is on the element itself. Each move blocks on
 * asynchronous D-Bus calls.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.XPath;
using Tmds.DBus.Protocol;

namespace TaskRecorder.Core.Linux.DBusWorkaround
{
  [SupportedOSPlatform("linux")]
  internal class DbusXpathNavigator : XPathNavigator
  {
    /// <summary>
    /// Declaration order fixes each attribute's position (Name 0, AccessibleId 1, Index 2). The
    /// same numbers index _elementAttributeNames and select the branch in GetAttributeValue.
    /// </summary>
    private enum ElementAttributes
    {
      Name = default,
      AccessibleId,
      Index
    }

    /// <summary>
    /// This is AT-SPI's path for a null reference, so a child, sibling or parent with this path is
    /// treated as absent.
    /// </summary>
    private const string NullObjectPath = "/org/a11y/atspi/null";
    /// <summary>
    /// Marks "not on an attribute" in _attributeIndex. It is also compared against List.FindIndex
    /// results, which are -1 when nothing matches.
    /// </summary>
    private const int NoAttributeValue = -1;
    private static readonly string[] _elementAttributeNames = Enum.GetNames<ElementAttributes>();

    private readonly LinuxApplication _application;
    private readonly IAccessible _rootElement;
    private IAccessible _currentElement;
    private int _attributeIndex = NoAttributeValue;
    public DbusXpathNavigator(LinuxApplication application)
    {
      _rootElement = application.RootAccessible;
      _application = application;
      _currentElement = _rootElement;
    }

    public override string Name => LocalName;

    public override string NamespaceURI => string.Empty;

    public override XmlNameTable NameTable => throw new NotSupportedException();

    public override string Prefix => string.Empty;

    public override object UnderlyingObject => _currentElement;

    public override bool HasAttributes => !IsInAttribute;

    public override string BaseURI => string.Empty;

    public override bool IsEmptyElement => false;

    /// <summary>
    /// For an attribute this is that attribute's value, and for an element it is its accessible
    /// name. Both block the calling thread until the D-Bus reply arrives.
    /// </summary>
    public override string Value => IsInAttribute
            ? GetAttributeValue().GetAwaiter().GetResult()!
            : _currentElement.GetNameAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Role names may contain spaces, which XML names cannot, so "push button" becomes
    /// "push_button" and can be matched by an XPath step.
    /// </summary>
    public override string LocalName => IsInAttribute
            ? GetAttributeName()
            : _currentElement.GetRoleNameAsync().GetAwaiter().GetResult().Replace(' ', '_');

    public override XPathNodeType NodeType
    {
      get
      {
        if (IsInAttribute)
        {
          return XPathNodeType.Attribute;
        }
        // The application's root accessible acts as the XPath root node, so an absolute path such
        // as /frame selects frames that are direct children of that root.
        return _currentElement.Equals(_rootElement) ? XPathNodeType.Root : XPathNodeType.Element;
      }
    }

    private bool IsInAttribute => _attributeIndex != NoAttributeValue;

    /// <summary>
    /// The copy is built from the same application, so its root matches this one and IsSamePosition
    /// and MoveTo accept it. Only the position is copied over.
    /// </summary>
    public override XPathNavigator Clone() => new DbusXpathNavigator(_application)
    {
      _currentElement = _currentElement,
      _attributeIndex = _attributeIndex
    };

    /// <summary>
    /// Task.Run moves the blocking D-Bus round trips made during evaluation off the caller's
    /// thread.
    /// </summary>
    public async Task<XPathNavigator?> SelectSingleNodeAsync(string xpath) => await Task.Run(() =>
                                                                                             {
                                                                                               return SelectSingleNode(xpath);
                                                                                             });

    public async Task<XPathNodeIterator> SelectAsync(string xpath) => await Task.Run(() =>
                                                                                        {
                                                                                          return Select(xpath);
                                                                                        });
    public override bool IsSamePosition(XPathNavigator other)
    {
      return other is DbusXpathNavigator nav &&
          _rootElement.Equals(nav._rootElement) && _currentElement.Equals(nav._currentElement) &&
          _attributeIndex == nav._attributeIndex;
    }

    public override bool MoveTo(XPathNavigator other)
    {
      if (other is not DbusXpathNavigator nav || !_rootElement.Equals(nav._rootElement))
      {
        return false;
      }
      _currentElement = nav._currentElement;
      _attributeIndex = nav._attributeIndex;
      return true;
    }

    public override bool MoveToFirstAttribute()
    {
      if (IsInAttribute)
      {
        return false;
      }
      _attributeIndex = 0;
      return true;
    }

    public override string GetAttribute(string localName, string namespaceURI)
    {
      if (IsInAttribute)
      {
        return string.Empty;
      }

      // The lookup ignores case, so "name" and "NAME" both select Name. Unknown names yield an
      // empty string rather than null.
      var index = GetAttributeIndexFromName(localName);
      return index != NoAttributeValue
          ? GetAttributeValue(index).GetAwaiter().GetResult()!
          : string.Empty;
    }

    public override bool MoveToAttribute(string localName, string namespaceUri)
    {
      if (IsInAttribute)
      {
        return false;
      }

      int attributeIndex = GetAttributeIndexFromName(localName);
      if (attributeIndex == NoAttributeValue)
      {
        return false;
      }
      _attributeIndex = attributeIndex;
      return true;
    }

    public override bool MoveToFirstChild()
    {
      if (IsInAttribute)
      {
        return false;
      }

      // Only the first child is checked: if it is the null reference, the element counts as a leaf
      // even if later children exist.
      var children = _currentElement.GetChildrenAsync().GetAwaiter().GetResult();
      if (children.Length == 0 || children[0].Reference == NullObjectPath)
      {
        return false;
      }
      _currentElement = _currentElement.Service.CreateAccessible(children[0].Reference);
      return true;
    }

    public override bool MoveToId(string id) =>
        false;

    public override bool MoveToPrevious()
    {
      if (IsInAttribute)
      {
        return false;
      }

      var parent = GetParent();

      // The root has no siblings in the XPath model, so it never moves sideways even when AT-SPI
      // reports a parent for it.
      if (parent.Path == NullObjectPath || _currentElement.Equals(_rootElement))
      {
        return false;
      }

      var children = parent.GetChildrenAsync().GetAwaiter().GetResult().ToList();
      // The current element is found among its parent's children by object path. For children [a,
      // b, c] with current b, index 1 gives a; index 0 or -1 (not found) ends the move.
      var currentElementIndex = children.FindIndex(c => c.Reference == _currentElement.Path);
      if (currentElementIndex is NoAttributeValue or 0)
      {
        return false;
      }
      var previousElement = children[currentElementIndex - 1];
      if (previousElement.Reference == NullObjectPath)
      {
        return false;
      }
      _currentElement = _currentElement.Service.CreateAccessible(previousElement.Reference);
      return true;
    }

    public override bool MoveToNext()
    {
      if (IsInAttribute)
      {
        return false;
      }

      var parent = GetParent();

      if (parent.Path == NullObjectPath || _currentElement.Equals(_rootElement))
      {
        return false;
      }

      var children = parent.GetChildrenAsync().GetAwaiter().GetResult().ToList();
      var currentElementIndex = children.FindIndex(c => c.Reference == _currentElement.Path);
      if (currentElementIndex == NoAttributeValue || currentElementIndex + 1 >= children.Count)
      {
        return false;
      }
      var nextElement = children[currentElementIndex + 1];
      if (nextElement.Reference == NullObjectPath)
      {
        return false;
      }
      _currentElement = _currentElement.Service.CreateAccessible(nextElement.Reference);
      return true;
    }

    public override bool MoveToNextAttribute()
    {
      // With three attributes the index goes 0 to 1 to 2 and then stops. The second test rejects
      // calls made while on the element.
      if (_attributeIndex >= _elementAttributeNames.Length - 1 || !IsInAttribute)
      {
        return false;
      }
      _attributeIndex++;
      return true;
    }

    public override bool MoveToFirstNamespace(XPathNamespaceScope namespaceScope)
    {
      throw new NotSupportedException();
    }

    public override bool MoveToNextNamespace(XPathNamespaceScope namespaceScope)
    {
      throw new NotSupportedException();
    }

    public override void MoveToRoot()
    {
      _attributeIndex = NoAttributeValue;
      _currentElement = _rootElement;
    }

    public override bool MoveToParent()
    {
      if (IsInAttribute)
      {
        _attributeIndex = NoAttributeValue;
        return true;
      }
      if (_currentElement.Equals(_rootElement) || _currentElement.Path == NullObjectPath)
      {
        return false;
      }

      _currentElement = GetParent();
      return true;
    }

    private IAccessible GetParent()
    {
      // Only the object path of the parent reference is used; the bus name in the tuple is
      // discarded and the current element's service creates the parent.
      var (_, path) = _currentElement.GetParentAsync().GetAwaiter().GetResult();
      return _currentElement.Service.CreateAccessible(path);
    }

    private string GetAttributeName() => _elementAttributeNames[_attributeIndex]
                                         ?? throw new InvalidOperationException(nameof(_attributeIndex));

    private int GetAttributeIndexFromName(string attributeName)
    {
      // Enum.TryParse with ignoreCase true maps an attribute name to its enum value, whose integer
      // is the attribute index.
      return Enum.TryParse(attributeName, true, out ElementAttributes element)
          ? (int)element
          : NoAttributeValue;
    }

    private async Task<string?> GetAttributeValue(int? attributeIndex = null)
    {
      // Uses the index passed by GetAttribute when given, otherwise the attribute the navigator is
      // on. Index is the element's position in its parent, as text.
      return (ElementAttributes)(attributeIndex ?? _attributeIndex) switch
      {
        ElementAttributes.Name => await _currentElement.GetNameAsync(),
        ElementAttributes.AccessibleId => await _currentElement.GetAccessibleIdAsync(),
        ElementAttributes.Index => (await _currentElement.GetIndexInParentAsync()).ToString(),
        _ => throw new InvalidOperationException()
      };
    }
  }
}
