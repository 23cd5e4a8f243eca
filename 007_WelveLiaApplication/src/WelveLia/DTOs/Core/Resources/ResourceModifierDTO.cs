/*
 * Immutable record holding a Self string and a Children dictionary of string pairs.
 */
namespace WelveLia.DTOs.Core.Resources;

public record ResourceModifierDTO(string Self, Dictionary<string, string> Children);
