/*
 * Carries an explanation text with a read-only list of suggestion strings.
 */
using System.Collections.Generic;

namespace WelveLia.AI.Services.Intelligence;

public sealed record ExplainElementResult(
    string Explanation,
    IReadOnlyList<string> Suggestions);
