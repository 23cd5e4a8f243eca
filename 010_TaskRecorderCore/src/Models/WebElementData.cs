/*
 * Data holder for a captured web element, extending VisualElementData with full HTML, relative
 * XPath, id, class and name. The parameterless constructor leaves every property unset. The full
 * constructor passes xpath to the base and rejects blank fullHtml with ArgumentException.
 */
using System;
using TaskRecorder.Shared.Models.VisualElement;

namespace TaskRecorder.Core.Models;

public class WebElementData : VisualElementData, IWebElementData
{
    public WebElementData() { }
    public WebElementData(string xpath, string fullHtml, string relativeXpath, string id, string className, string name) : base(xpath)
    {
        if (string.IsNullOrWhiteSpace(fullHtml))
            throw new ArgumentException("'fullHtml' cannot be null or whitespace.", nameof(fullHtml));

        FullHTML = fullHtml;
        RelativeXPath = relativeXpath;
        Id = id;
        ClassName = className; 
        Name = name;
    }

    public string FullHTML { get; set; }
    public string RelativeXPath { get; set; }
    public string Id { get; set; }
    public string ClassName { get; set; }
    public string Name { get; set; }
}
