/*
 * Minimal tag reference: a numeric id and a name.
 */
namespace WelveLia.Application.DTOs.DataSets;

public record TagDto
    (int Id, string Name);
