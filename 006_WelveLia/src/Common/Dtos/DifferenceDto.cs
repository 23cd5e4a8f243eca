/*
 * Records one changed parameter, with helpers that fill the before and after values for each
 * change kind.
 */
namespace WelveLia.Common.Dtos;

public record struct DifferenceDto(
	string ParameterName,
	DifferenceType Type,
	string? PreviousValue,
	string? NewValue
)
{
	public static DifferenceDto Modified(string parameterName, string? previousValue, string? newValue) =>
		new (parameterName, DifferenceType.Modified, previousValue, newValue);

	public static DifferenceDto Added(string parameterName, string? newValue) =>
		new (parameterName, DifferenceType.Added, null, newValue);

	/// <summary>
	/// Maps to DifferenceType.Deleted, keeping the old value and leaving the new one null.
	/// </summary>
	public static DifferenceDto Removed(string parameterName, string? previousValue) =>
		new (parameterName, DifferenceType.Deleted, previousValue, null);
}
