/*
 * Raw length, variant and diversity values, also used as the per-signal maxima in Score.
 */
namespace WelveLia.TaskMining.Read;

public readonly record struct ComplexitySignals(double Length, double Variants, double Diversity);
