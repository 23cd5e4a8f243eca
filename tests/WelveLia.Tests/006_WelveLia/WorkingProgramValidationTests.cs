using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Services.TaskMining;
using Xunit;

namespace WelveLia.Tests.Server;

public class WorkingProgramValidationTests
{
    // Malformed names are refused before any lookup: empty, control characters (with their positions),
    // punctuation only, over 2048 characters, and URLs that are not http(s).
    [Theory]
    [InlineData(" ", false, WorkingProgramValidationErrorType.Empty, "")]
    [InlineData("note\tpad", false, WorkingProgramValidationErrorType.ControlCharacters, "4")]
    [InlineData("-_.", false, WorkingProgramValidationErrorType.InvalidContent, "")]
    [InlineData("ftp://host/file", true, WorkingProgramValidationErrorType.InvalidScheme, "")]
    [InlineData(null, false, WorkingProgramValidationErrorType.MaxLength, "")]
    public async Task ValidateProcessName_RefusesMalformedNames(string? name, bool isUrl, WorkingProgramValidationErrorType error, string positions)
    {
        var service = new WorkingProgramValidationService(null!, null!);

        var result = await service.ValidateProcessNameAsync(new ValidateProcessNameRequest(name ?? new string('a', 2049), ProgramsSearchOptionsType.ExactMatch, isUrl));

        Assert.False(result.IsValid);
        Assert.Equal(error, result.Error!.ErrorCode);
        Assert.Equal(positions, string.Join(",", result.Error.InvalidCharacterPositions));
    }
}
