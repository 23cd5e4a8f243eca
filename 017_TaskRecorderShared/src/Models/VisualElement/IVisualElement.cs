using System.Drawing;

namespace TaskRecorder.Shared.Models.VisualElement;

public interface IVisualElement
{
    IEnumerable<IVisualElement> GetChildren();
}

public interface IChildVisualElement : IVisualElement
{
    IVisualElement GetParent();
}

public interface IVisualElementXPath
{
    string GetXPath();
}

public interface IVisualElementProperties
{
    string GetProperty(string propertyName);
    IReadOnlyDictionary<string, string> GetProperties();
}

public interface IVisualElementName
{
    string Name { get; }
}

public interface IVisualElementBounds
{
    Rectangle GetRectangle();
}

public interface IVisualElementData
{
    string XPath { get; set; }
}
