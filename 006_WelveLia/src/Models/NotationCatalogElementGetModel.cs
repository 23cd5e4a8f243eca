/*
 * Immutable positional record of an element id, an optional name and a title.
 */
namespace WelveLia.Models;

public record NotationCatalogElementGetModel(
    int Id,
    string? Name,
    string Title);
