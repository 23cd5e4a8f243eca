/*
 * For any schema with a notation property, limits that property to the strings from
 * Notations.GetAll. It adds the first of those strings as the example when none is set, and adds
 * an "Allowed values" line to the description. Schemas with no properties or no notation property
 * are returned unchanged.
 */
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using WelveLia.Shared.Constants;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Linq;

namespace WelveLia.Swagger.Filters;

/// <summary>
/// Подсказки для Swagger по полю notation: допустимые значения и пример,
/// чтобы клиенты самого API генерировали валидные строковые значения.
/// </summary>
public sealed class NotationSchemaFilter : ISchemaFilter
{
    public void Apply(IOpenApiSchema openApiSchema, SchemaFilterContext context)
    {
        if (openApiSchema is not OpenApiSchema schema) return;
        if (schema?.Properties == null || schema.Properties.Count == 0)
        {
            return;
        }

        if (!schema.Properties.TryGetValue("notation", out var notationProperty) || notationProperty is not OpenApiSchema notationSchema)
        {
            return;
        }

        var allowedValues = Notations.GetAll();

        // The enum list is replaced outright, not merged. An empty GetAll result leaves an empty
        // enum.
        notationSchema.Enum = allowedValues
            .Select(v => (JsonNode)JsonValue.Create(v))
            .ToList();

        // The Count check keeps allowedValues[0] from throwing when no notations are defined.
        if (notationSchema.Example == null && allowedValues.Count > 0)
        {
            notationSchema.Example = JsonValue.Create(allowedValues[0]);
        }

        var allowedHint = "Allowed values: " + string.Join(", ", allowedValues);
        // A blank description becomes the hint alone. Otherwise the hint goes on a new line, so
        // "Kind" with values a and b becomes "Kind\nAllowed values: a, b".
        notationSchema.Description = string.IsNullOrWhiteSpace(notationSchema.Description)
            ? allowedHint
            : $"{notationSchema.Description}\n{allowedHint}";
    }
}
