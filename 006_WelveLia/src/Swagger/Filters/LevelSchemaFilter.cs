using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using WelveLia.Shared.Constants;

namespace WelveLia.Swagger.Filters;

/// <summary>
/// Подсказки для Swagger по полю level: диапазон допустимых значений и пример,
/// чтобы клиенты генерировали валидные int-значения.
/// </summary>
public sealed class LevelSchemaFilter : ISchemaFilter
{
    public void Apply(IOpenApiSchema openApiSchema, SchemaFilterContext context)
    {
        if (openApiSchema is not OpenApiSchema schema) return;
        const byte min = LevelSettings.MinLevel;
        const byte max = LevelSettings.MaxLevel;

        // Runs for every schema. Those without a level property are left unchanged.
        if (schema?.Properties == null || schema.Properties.Count == 0)
        {
            return;
        }

        if (!schema.Properties.TryGetValue("level", out var levelProperty) || levelProperty is not OpenApiSchema levelSchema)
        {
            return;
        }

        levelSchema.Minimum = min.ToString();
        levelSchema.Maximum = max.ToString();
        // An existing example is kept. Otherwise the minimum, 1, is shown, as an int: the document
        // writer writes no value for a byte, which left the JSON document invalid.
        if (levelSchema.Example == null)
        {
            levelSchema.Example = JsonValue.Create((int)min);
        }

        var constraintHint = $"Allowed range: {min}..{max}";
        // The hint goes on a new line after any existing text. Applying the filter twice to one
        // schema adds it twice.
        levelSchema.Description = string.IsNullOrWhiteSpace(levelSchema.Description)
            ? constraintHint
            : $"{levelSchema.Description}\n{constraintHint}";
    }
}
