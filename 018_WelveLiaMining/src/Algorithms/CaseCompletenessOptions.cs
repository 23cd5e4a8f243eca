/*
 * Carries two thresholds, start and end, each defaulting to 0.8.
 */
using WelveLia.Mining.Models;
namespace WelveLia.Mining.Algorithms;
public sealed record CaseCompletenessOptions(double StartThreshold = 0.8d, double EndThreshold = 0.8d);
