/*
 * Groups the template ids to bind and to unbind by level, all under one notation element id.
 */
namespace WelveLia.InputModels.NotationElements;

public record PropertyTemplatesBindingDto(
    int NotationElementId,
    IReadOnlyCollection<PropertyTemplateLevelBindingDto> LevelBindings);

public record PropertyTemplateLevelBindingDto(
    int LevelId,
    IReadOnlyCollection<int> BindTemplateIds,
    IReadOnlyCollection<int> UnbindTemplateIds);
