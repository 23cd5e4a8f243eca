/*
 * Lazily yields an element's ancestors, nearest first, and leaves out the element itself. The walk
 * stops at a null parent or at an element that does not implement IChildVisualElement.
 */
namespace TaskRecorder.Shared.Models.VisualElement;

public static class VisualElementExtensions
{
    public static IEnumerable<IVisualElement> EnumerateParents(this IVisualElement element)
    {
        var parent = (element as IChildVisualElement)?.GetParent();

        while (parent != null)
        {
            yield return parent;

            parent = (parent as IChildVisualElement)?.GetParent();
        }
    }
}
