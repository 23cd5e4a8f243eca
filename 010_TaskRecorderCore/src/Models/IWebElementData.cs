namespace TaskRecorder.Core.Models;

/// <summary>
/// What a browser pick tells of the element besides its XPath.
/// </summary>
public interface IWebElementData
{
    string FullHTML { get; }
    string RelativeXPath { get; }
    string Id { get; }
    string ClassName { get; }
    string Name { get; }
}
