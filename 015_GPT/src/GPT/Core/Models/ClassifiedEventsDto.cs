/*
 * One classified action: its identifier and a text description.
 */
namespace GPT.Core.Models
{
    public record ClassifiedEventsDto(Guid ActionId, string ActionDescription);
}
