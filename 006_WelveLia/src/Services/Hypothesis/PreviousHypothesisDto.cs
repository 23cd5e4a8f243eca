/*
 * Holds a previous hypothesis's title and whether it was approved.
 */
namespace WelveLia.Services.Hypothesis;

public record PreviousHypothesisDto(string Title, bool IsApproved);
