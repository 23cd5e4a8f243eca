/*
 * Working program validation errors numbered 1 to 9, so the default 0 matches no member.
 */
namespace WelveLia.Domain.TaskRecorder.Enums;

public enum WorkingProgramValidationErrorType
{
    Empty = 1,
    MaxLength = 2,
    ControlCharacters = 3,
    InvalidContent = 4,
    InvalidUrl = 5,
    InvalidScheme = 6,
    Duplicate = 7,
    ConflictWithExistingRule = 8,
    ActivityEventNotFound = 9,
}
