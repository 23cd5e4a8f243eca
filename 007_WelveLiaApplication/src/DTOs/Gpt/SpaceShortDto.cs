namespace WelveLia.Application.DTOs.Gpt;

/// <summary>A space created from an AI message: its id and name.</summary>
public sealed record SpaceShortDto(Guid Id, string Name);
