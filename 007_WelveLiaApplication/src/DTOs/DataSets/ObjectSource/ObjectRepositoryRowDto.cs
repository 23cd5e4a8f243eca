/*
 * Carries one object repository row: its key and display name.
 */
namespace WelveLia.Application.DTOs.DataSets.ObjectSource;

public sealed record ObjectRepositoryRowDto(
    string RowKey,
    string Name
);
