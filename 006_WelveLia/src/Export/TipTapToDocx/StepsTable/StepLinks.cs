/*
 * Groups a step's previous, next and condition string lists with a parallel flag.
 */
using System.Collections.Generic;

namespace WelveLia.Export.TipTapToDocx.StepsTable;

public sealed record StepLinks(
    IReadOnlyList<string> Previous,
    IReadOnlyList<string> Next,
    IReadOnlyList<string> Conditions,
    bool Parallel
);
