/*
 * Turns one property validation result into a flat plan of nullify and update actions. Build walks
 * the catalog, org-structure, file and default-template findings in that order. Each finding
 * becomes one action, tagged with its PropertyFieldType and addressed by property, node and list
 * index. Nothing is merged or deduplicated, so a property reported by two findings gets two
 * actions. Build only reads _result and allocates fresh lists, so repeated calls produce equal but
 * independent plans.
 */
using WelveLia.Application.DTOs.ProcessModeling.Validation;
using WelveLia.Application.DTOs.ProcessModeling.Versioning;

namespace WelveLia.Services.ProcessModeling.Map;

/// <summary>
/// Трансформирует результаты валидации свойств в планы актуализации
/// </summary>
public sealed class PropsActualizationDataBuilder
{
    /// <summary>
    /// Holds every finding Build works from. Build reads its catalog, org-structure, file and
    /// template sections and never changes them.
    /// </summary>
    private readonly PropertyValidationResultDto _result;

    /// <summary>
    /// Инициализирует новый экземпляр <see cref="PropsActualizationDataBuilder"/> для преобразования результатов валидации в действия по актуализации
    /// </summary>
    /// <param name="result">Результат валидации свойств, содержащий данные для актуализации</param>
    public PropsActualizationDataBuilder(PropertyValidationResultDto result) => _result = result;

    /// <summary>
    /// Строит данные актуализации свойств на основе результатов валидации
    /// </summary>
    /// <returns>Данные актуализации, содержащие действия по сбросу и обновлению свойств</returns>
    /// <example>
    /// Пример использования:
    /// <code>
    /// var builder = new PropsActualizationDataBuilder(validationResult);
    /// var actualizationData = builder.Build();
    /// </code>
    /// </example>
    public PropertyActualizationData Build()
    {
        // Nullify actions clear a stored value, and update actions carry its replacement. Both
        // lists keep the order in which findings are visited, so catalog actions always precede
        // org-structure, file and template ones.
        List<PropertyNullifyAction> nullifyActions = [];
        List<PropertyUpdateAction> updateActions = [];

        // A missing data set invalidates every property that referenced it, so each affected
        // property gets its own Catalog nullify action. For example, a data set with three
        // affected properties yields three actions.
        foreach (MissingDataSetDto dataset in _result.CatalogValidation.MissingDataSets)
            foreach (AffectedPropertyInfo affected in dataset.AffectedProperties)
                nullifyActions.Add(new()
                {
                    FieldType = PropertyFieldType.Catalog,
                    PropertyId = affected.PropertyId,
                    NodeId = affected.NodeId,
                    IndexInList = affected.IndexInList
                });

        // Catalog findings act on Catalog. Missing records clear the value and changed records
        // carry the new catalog value.
        foreach (MissingRecordDto missing in _result.CatalogValidation.MissingRecords)
            nullifyActions.Add(new()
            {
                FieldType = PropertyFieldType.Catalog,
                PropertyId = missing.PropertyId,
                NodeId = missing.NodeId,
                IndexInList = missing.IndexInList
            });

        // Only NewCatalogValue is set. The org-structure and file value fields keep their
        // defaults, because the update loops fill just the field that matches FieldType.
        foreach (ChangedRecordDto changed in _result.CatalogValidation.ChangedRecords)
            updateActions.Add(new()
            {
                FieldType = PropertyFieldType.Catalog,
                PropertyId = changed.PropertyId,
                NodeId = changed.NodeId,
                IndexInList = changed.IndexInList,
                NewCatalogValue = changed.ActualCatalogValue
            });

        // === ОРГАНИЗАЦИОННАЯ СТРУКТУРА ===
        foreach (MissingDataSetDto dataset in _result.OrgStructureValidation.MissingDataSets)
        {
            // Org-structure findings act on OrgStruct, so they never touch the catalog value
            // of the same property.
            foreach (AffectedPropertyInfo affected in dataset.AffectedProperties)
                nullifyActions.Add(new()
                {
                    FieldType = PropertyFieldType.OrgStruct,
                    PropertyId = affected.PropertyId,
                    NodeId = affected.NodeId,
                    IndexInList = affected.IndexInList
                });
        }

        // Missing org-structure records are handled one per property occurrence, like catalog
        // records, with no expansion through AffectedProperties.
        foreach (MissingRecordDto missing in _result.OrgStructureValidation.MissingRecords)
            nullifyActions.Add(new()
            {
                FieldType = PropertyFieldType.OrgStruct,
                PropertyId = missing.PropertyId,
                NodeId = missing.NodeId,
                IndexInList = missing.IndexInList
            });

        // Only NewOrgStructValue is filled. A consumer reading update actions has to pick the
        // value field by FieldType.
        foreach (ChangedRecordDto changed in _result.OrgStructureValidation.ChangedRecords)
            updateActions.Add(new()
            {
                FieldType = PropertyFieldType.OrgStruct,
                PropertyId = changed.PropertyId,
                NodeId = changed.NodeId,
                IndexInList = changed.IndexInList,
                NewOrgStructValue = changed.ActualOrgStructValue
            });

        // === ФАЙЛЫ ===
        foreach (MissingFileDto missing in _result.FileValidation.MissingFiles)
            nullifyActions.Add(new()
            {
                FieldType = PropertyFieldType.File,
                PropertyId = missing.PropertyId,
                NodeId = missing.NodeId,
                IndexInList = missing.IndexInList
            });

        // File findings act on File. A missing file clears the link and a changed file
        // carries the new file value.
        foreach (ChangedFileDto changed in _result.FileValidation.ChangedFiles)
            updateActions.Add(new()
            {
                FieldType = PropertyFieldType.File,
                PropertyId = changed.PropertyId,
                NodeId = changed.NodeId,
                IndexInList = changed.IndexInList,
                NewFileValue = changed.ActualFileValue
            });

        // === ДЕФОЛТНЫЕ ШАБЛОНЫ ===
        foreach (MissingTemplateDto missing in _result.TemplateValidation.MissingTemplates)
            foreach (AffectedPropertyInfo affected in missing.AffectedProperties)
                nullifyActions.Add(new()
                {
                    FieldType = PropertyFieldType.Template,
                    PropertyId = affected.PropertyId,
                    NodeId = affected.NodeId,
                    IndexInList = affected.IndexInList,
                    TemplateName = missing.TemplateName,
                    TemplateDisplayName = missing.TemplateDisplayName
                });

        // A template whose type changed is handled like a missing one: the property value is
        // cleared, not updated. The template's name and display name travel with each action.
        foreach (TypeChangedTemplateDto changed in _result.TemplateValidation.TypeChangedTemplates)
            foreach (AffectedPropertyInfo affected in changed.AffectedProperties)
                nullifyActions.Add(new()
                {
                    FieldType = PropertyFieldType.Template,
                    PropertyId = affected.PropertyId,
                    NodeId = affected.NodeId,
                    IndexInList = affected.IndexInList,
                    TemplateName = changed.TemplateName,
                    TemplateDisplayName = changed.TemplateDisplayName
                });

        // Unlinked templates also only clear values, so the template category never produces
        // update actions.
        foreach (UnlinkedTemplateDto unlinked in _result.TemplateValidation.UnlinkedTemplates)
            foreach (AffectedPropertyInfo affected in unlinked.AffectedProperties)
                nullifyActions.Add(new()
                {
                    FieldType = PropertyFieldType.Template,
                    PropertyId = affected.PropertyId,
                    NodeId = affected.NodeId,
                    IndexInList = affected.IndexInList,
                    TemplateName = unlinked.TemplateName,
                    TemplateDisplayName = unlinked.TemplateDisplayName
                });

        // Both lists are handed over as built and may be empty when the result has no findings.
        return new PropertyActualizationData
        {
            NullifyActions = nullifyActions,
            UpdateActions = updateActions
        };
    }
}
