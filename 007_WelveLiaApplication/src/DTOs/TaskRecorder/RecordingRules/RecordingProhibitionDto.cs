/*
 * Pairs a prohibition key with its list of exceptions, each wrapping one policy filter.
 */
namespace WelveLia.Application.DTOs.TaskRecorder.RecordingRules;

public record RecordingProhibitionDto(string ProhibitionKey, List<RecordingRuleExceptionDto> Exceptions);
