/*
 * Immutable record that wraps one optional string and compares by value.
 */
namespace WelveLia.Domain.ProcessModeling.Entities.Matrix;

public sealed record MatrixAdditionalValue(string? Value);
