/*
 * Holds an id and name that can be set only at initialization; Name stays null if unset.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Notation;
public record NotationLiteDto
{
    public int Id { get; init; }
    public string Name { get; init; }
}
