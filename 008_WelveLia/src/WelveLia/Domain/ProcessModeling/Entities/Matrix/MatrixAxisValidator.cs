/*
 * Checks a matrix's axis setup and collects every problem instead of stopping at the first one.
 * The column and cell axes are required and the row axis is optional. No axis may set both a
 * template id and a system property, and no axis or additional property may use a template id from
 * the multi-value set passed in. An empty result means the matrix is valid.
 */
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public static class MatrixAxisValidator
{
    /// <summary>
    /// Валидирует оси матрицы.
    /// </summary>
    /// <param name="matrix">Матрица для валидации.</param>
    /// <param name="multiValuePropertyTemplateIds">HashSet ID шаблонов свойств с IsMultiValue=true.
    /// Предполагается O(1) поиск через HashSet.Contains.</param>
    public static IReadOnlyList<MatrixAxisValidationError> Validate(
        Matrix matrix,
        IReadOnlySet<int> multiValuePropertyTemplateIds)
    {
        // Errors are added in a fixed order: column, cell, row, then each additional property in
        // list order.
        var errors = new List<MatrixAxisValidationError>();

        ValidateRequiredAxis(matrix.ColumnPropertyTemplateId, matrix.ColumnSystemProperty, "Column", multiValuePropertyTemplateIds, errors);
        ValidateRequiredAxis(matrix.CellPropertyTemplateId, matrix.CellSystemProperty, "Cell", multiValuePropertyTemplateIds, errors);
        ValidateOptionalAxis(matrix.RowPropertyTemplateId, matrix.RowSystemProperty, "Row", multiValuePropertyTemplateIds, errors);

        for (var i = 0; i < matrix.AdditionalProperties.Count; i++)
        {
            var ap = matrix.AdditionalProperties[i];
            // Additional properties get only the multi-value check, never Required or Conflict.
            // The name carries the index, e.g. "AdditionalProperties[2]".
            ValidateMultiValue(ap.PropertyTemplateId, $"AdditionalProperties[{i}]", multiValuePropertyTemplateIds, errors);
        }

        return errors;
    }

    private static void ValidateRequiredAxis(
        int? propertyTemplateId,
        SystemPropertyKind? systemProperty,
        string axisName,
        IReadOnlySet<int> multiValuePropertyTemplateIds,
        List<MatrixAxisValidationError> errors)
    {
        // If both values are null, no later check could add anything, so only Required is
        // recorded.
        if ((propertyTemplateId is null) && (systemProperty is null))
        {
            errors.Add(new MatrixAxisValidationError(axisName, MatrixAxisValidationErrorType.Required));
            return;
        }

        ValidateOptionalAxis(propertyTemplateId, systemProperty, axisName, multiValuePropertyTemplateIds, errors);
    }

    private static void ValidateOptionalAxis(
        int? propertyTemplateId,
        SystemPropertyKind? systemProperty,
        string axisName,
        IReadOnlySet<int> multiValuePropertyTemplateIds,
        List<MatrixAxisValidationError> errors)
    {
        // A conflict does not stop validation. For example, template 5 plus a system property,
        // where 5 is in the multi-value set, gives both Conflict and MultiValueNotAllowed for the
        // same axis.
        if (propertyTemplateId is not null && systemProperty is not null)
        {
            errors.Add(new MatrixAxisValidationError(axisName, MatrixAxisValidationErrorType.Conflict));
        }

        ValidateMultiValue(propertyTemplateId, axisName, multiValuePropertyTemplateIds, errors);
    }

    private static void ValidateMultiValue(
        int? propertyTemplateId,
        string axisName,
        IReadOnlySet<int> multiValuePropertyTemplateIds,
        List<MatrixAxisValidationError> errors)
    {
        // An axis set only by a system property never fails this check.
        if (propertyTemplateId is { } id && multiValuePropertyTemplateIds.Contains(id))
        {
            errors.Add(new MatrixAxisValidationError(axisName, MatrixAxisValidationErrorType.MultiValueNotAllowed));
        }
    }
}
