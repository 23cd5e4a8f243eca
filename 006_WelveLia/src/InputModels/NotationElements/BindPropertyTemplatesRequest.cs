/*
 * Lists the property template ids to bind and to unbind on one notation element, either at one
 * level or at all levels.
 */
namespace WelveLia.InputModels.NotationElements;

public class BindPropertyTemplatesRequest
{
    public bool ApplyToAllLevels { get; set; }

    public IList<int>? BindPropertyTemplateIds { get; set; }

    public IList<int>? UnbindPropertyTemplateIds { get; set; }

    public int NotationElementId { get; set; }

    public int level { get; set; }
}
