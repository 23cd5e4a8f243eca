/*
 * Titled group of catalog elements. Title is left out of JSON when it is null.
 */
using System.Text.Json.Serialization;

namespace WelveLia.Models;

public record NotationCatalogByGroupGetModel(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] 
    string Title, 
    IReadOnlyCollection<NotationCatalogElementGetModel> Elements);
