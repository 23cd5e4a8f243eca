/*
 * Reports a named operation's stage, with completed and total counts that default to zero and an
 * optional message.
 */
namespace WelveLia.AI.Models.Interaction;

public sealed record AiOperationProgress(
    string Operation,
    string Stage,
    int Completed = 0,
    int Total = 0,
    string? Message = null);
