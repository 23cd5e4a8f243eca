/*
 * Pairs classified actions with one description of the whole process.
 */
namespace GPT.Core.Models
{
    public record ClassificationProcessResult(List<ClassifiedEventsDto> Actions, string ProcessDescription);
}
