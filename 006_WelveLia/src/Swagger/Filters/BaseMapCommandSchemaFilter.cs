/*
 * Adds polymorphic metadata to the generated OpenAPI schema for BaseMapCommand and leaves every
 * other schema untouched. Apply gets (type, discriminator) pairs from the JsonDerivedType
 * attributes declared directly on the base type. It uses that list as the discriminator mapping,
 * as the allowed values of a string commandType property, and as a oneOf list of schema
 * references. If no attribute yields both a type and a non-blank discriminator, the schema is left
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using WelveLia.Application.Commands.Map;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace WelveLia.Swagger.Filters;

public sealed class BaseMapCommandSchemaFilter : ISchemaFilter
{
    private const string DiscriminatorPropertyName = "commandType";

    public void Apply(IOpenApiSchema openApiSchema, SchemaFilterContext context)
    {
        if (openApiSchema is not OpenApiSchema schema) return;
        if (context.Type != typeof(BaseMapCommand))
            return;

        var derivedTypes = GetDerivedTypesWithDiscriminators(typeof(BaseMapCommand));
        if (derivedTypes.Count == 0)
            return;

        schema.Discriminator = new OpenApiDiscriminator
        {
            PropertyName = DiscriminatorPropertyName,
            Mapping = derivedTypes.ToDictionary(d => d.Discriminator, d => new OpenApiSchemaReference(d.Type.Name))
        };

        // An existing Properties dictionary keeps its own comparer; only a dictionary created here
        // ignores case.
        schema.Properties ??= new Dictionary<string, IOpenApiSchema>(StringComparer.OrdinalIgnoreCase);
        // Replaces any commandType property already present; derivedTypes[0] exists for the
        // example because the empty case returned earlier.
        schema.Properties[DiscriminatorPropertyName] = new OpenApiSchema
        {
            Type = JsonSchemaType.String,
            Enum = derivedTypes.Select(d => (JsonNode)JsonValue.Create(d.Discriminator)).ToList(),
            Example = JsonValue.Create(derivedTypes[0].Discriminator)
        };

        schema.OneOf = derivedTypes.Select(d => (IOpenApiSchema)new OpenApiSchemaReference(d.Type.Name)).ToList();
    }

    private static List<(Type Type, string Discriminator)> GetDerivedTypesWithDiscriminators(Type baseType)
    {
        var result = new List<(Type, string)>();

        // Read JsonDerivedType attributes from the base type
        var derivedAttrs = baseType.GetCustomAttributes(false).OfType<JsonDerivedTypeAttribute>().ToList();
        foreach (var attr in derivedAttrs)
        {
            // Try to access properties in a robust manner
            var derivedType = attr.DerivedType ??
                              attr.GetType().GetProperty("DerivedType")?.GetValue(attr) as Type ??
                              attr.GetType().GetProperty("Type")?.GetValue(attr) as Type;

            var discriminatorObj = attr.TypeDiscriminator ??
                                   attr.GetType().GetProperty("TypeDiscriminator")?.GetValue(attr);
            // TypeDiscriminator may be a string or an int, so an int discriminator 2 becomes "2";
            // entries with a null type or a null or whitespace discriminator are dropped.
            var discriminatorValue = discriminatorObj?.ToString();

            if (derivedType != null && !string.IsNullOrWhiteSpace(discriminatorValue))
                result.Add((derivedType, discriminatorValue));
        }

        return result;
    }
}
