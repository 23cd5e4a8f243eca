/*
 * Immutable record of which axis failed validation and what kind of failure it was.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public sealed record MatrixAxisValidationError(string AxisName, MatrixAxisValidationErrorType ErrorType);
