/*
 * Immutable record pairing an ordered read-only string sequence with its repetition total.
 */
using System.Collections.Generic;

namespace WelveLia.TaskMining.Read.Dtos;

public record VariantSequenceDto(IReadOnlyList<string> Sequence, int RepetitionTotal);
