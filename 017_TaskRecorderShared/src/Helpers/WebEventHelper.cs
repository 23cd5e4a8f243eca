using HtmlAgilityPack;
using TaskRecorder.Shared.Models.Events;

namespace TaskRecorder.Shared.Helpers;

public static class WebEventHelper
{
    /// <summary>
    /// Mutates and returns the same event instance.
    /// </summary>
    public static WebUserEvent ProcessWebEvent(WebUserEvent webEvent)
    {
        var html = new HtmlDocument();
        html.LoadHtml(webEvent.FullHtml);

        // SelectSingleNode returns null when nothing matches, so XPath must match a node in
        // FullHtml.
        var clickedNode = html.DocumentNode.SelectSingleNode(webEvent.XPath);

        // Go up until you find an <a> tag or a button tag, if the clicked node is an img or svg
        if (clickedNode.Name.Equals("img", StringComparison.OrdinalIgnoreCase) ||
            clickedNode.Name.Equals("svg", StringComparison.OrdinalIgnoreCase))
        {
            var currentNode = clickedNode.ParentNode;
            while (currentNode != null && !currentNode.Name.Equals("a", StringComparison.OrdinalIgnoreCase) 
                                       && !currentNode.Name.Equals("button", StringComparison.OrdinalIgnoreCase))
            {
                currentNode = currentNode.ParentNode;
            }

            // With no a or button ancestor, the image itself stays the target.
            if (currentNode != null)
            {
                clickedNode = currentNode;
            }
        }

        var identifier = "";
        // Identifier order is trimmed text, then #id, then .class, then a path up to the nearest
        // ancestor with an id or class.
        if (!string.IsNullOrWhiteSpace(clickedNode.InnerText))
        {
            identifier = clickedNode.InnerText.Trim();
        }
        else if (!string.IsNullOrEmpty(clickedNode.Id))
        {
            identifier = $"#{clickedNode.Id}";
        }
        else
        {
            // Use the first class name as the identifier. Or find first class name from parent node
            var classAttribute = clickedNode.Attributes.FirstOrDefault(a => a.Name == "class");
            if (classAttribute != null)
            {
                // The whole class attribute is used, so class="btn primary" gives ".btn primary".
                identifier = $".{classAttribute.Value}";
            }
            else
            {
                var currentNode = clickedNode.ParentNode;
                string hierarchy = clickedNode.Name;

                // The walk stops at the nearest ancestor that has an id or a class attribute, or at the document.
                while (currentNode != null && currentNode.NodeType != HtmlNodeType.Document
                       && string.IsNullOrEmpty(currentNode.Id) && currentNode.Attributes.All(a => a.Name != "class"))
                {
                    // For example, a click on i in <div id="m"><span><i> gives "#m span i".
                    hierarchy = $"{currentNode.Name} {hierarchy}";
                    currentNode = currentNode.ParentNode;
                }

                if (currentNode != null && !string.IsNullOrEmpty(currentNode.Id))
                {
                    hierarchy = $"#{currentNode.Id} {hierarchy}";
                }
                else if (currentNode != null && currentNode.Attributes.Any(a => a.Name == "class"))
                {
                    var firstClass = currentNode.Attributes.First(a => a.Name == "class");
                    hierarchy = $".{firstClass.Value} {hierarchy}";
                }

                identifier = hierarchy;
            }

        }

        webEvent.ControlContent = identifier;
        webEvent.ControlType = clickedNode.Name;
        if (!string.IsNullOrEmpty(clickedNode.Id))
        {
            webEvent.NodeId = clickedNode.Id;
        }
        if (clickedNode.Attributes.Any(a => a.Name == "class"))
        {
            webEvent.NodeClass = clickedNode.Attributes.First(a => a.Name == "class").Value;
        }


        return webEvent;
    }
}
