namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

/// <summary>
/// Validation error types for matrix axis configuration.
/// </summary>
public enum MatrixAxisValidationErrorType
{
    /// <summary>
    /// Key property is not specified.
    /// </summary>
    Required = 0,

    /// <summary>
    /// Key property has the same ID as one of the displayed properties.
    /// </summary>
    Conflict = 1,

    /// <summary>
    /// A displayed property has MultiValue enabled, which is not supported.
    /// </summary>
    MultiValueNotAllowed = 2
}
