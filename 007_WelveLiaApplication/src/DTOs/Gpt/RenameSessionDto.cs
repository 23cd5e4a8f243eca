namespace WelveLia.Application.DTOs.Gpt;

public record RenameSessionDto(Guid SessionId, string NewName);
