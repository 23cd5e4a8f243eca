/*
 * Adds an HTML link to the description of each query parameter whose schema is a reference,
 * pointing at that model's section of the Swagger UI page; parameters with inline schemas are
 * skipped.
 */
using System;
using System.Linq;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using Environment = System.Environment;

namespace WelveLia.Swagger.Filters;

public class EnumTypesDescriptionDocumentFilter : IDocumentFilter
{
    public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
    {
        var allParameters = swaggerDoc.Paths.Values
            .SelectMany(p => p.Operations?.Values.SelectMany(v => v.Parameters ?? []) ?? [])
            .Where(p => p.In == ParameterLocation.Query);

        foreach (var parameter in allParameters)
        {
            var modelName = (parameter.Schema as OpenApiSchemaReference)?.Reference.Id;
            if (!string.IsNullOrEmpty(modelName))
            {
                if (!string.IsNullOrWhiteSpace(parameter.Description))
                    parameter.Description += Environment.NewLine;
                // For reference id SortOrder this appends "<a
                // href='#model-SortOrder'>SortOrder</a> model.", on a new line when a description
                // already exists.
                parameter.Description += $"<a href='#model-{modelName}'>{modelName}</a> model.";
            }
        }
    }
}
