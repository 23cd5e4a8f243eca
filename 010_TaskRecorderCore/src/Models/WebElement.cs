/*
 * Abstract element handle for browser backends, exposing text, properties, geometry and child
 * traversal. It meets IVisualElement's GetChildren by returning GetChildElements, and GetInnerText
 * falls back to GetText unless overridden.
 */
using System.Collections.Generic;
using System.Drawing;
using TaskRecorder.Shared.Models.VisualElement;

namespace TaskRecorder.Core.Models;

public abstract class WebElement : IVisualElement
{
    public abstract string GetText();
    public virtual string GetInnerText() => GetText();
    public abstract string GetProperty(string propertyName);
    public abstract void SelectOption();
    public abstract List<WebElement> GetChildElements();
    IEnumerable<IVisualElement> IVisualElement.GetChildren() => GetChildElements();
    public abstract List<WebElement> All();
    public abstract Rectangle GetAbsolutePosition(int timeout_ms);
    public abstract string MemberCall(string customFunction);


}
