/*
 * Sets the example for the NodeViewModel schema to an id built from Guid.Empty and a version of 1.
 * The id is fixed, so the example is the same on every build.
 */
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using WelveLia.ViewModels.Map;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
namespace WelveLia.Swagger.Filters
{
    public class NodeExample : ISchemaFilter
    {
        public void Apply(IOpenApiSchema openApiSchema, SchemaFilterContext context)
        {
            if (openApiSchema is not OpenApiSchema schema) return;
            if (context.Type == typeof(NodeViewModel))
            {
                schema.Example = new JsonObject
                {
                    { "id", JsonValue.Create(Guid.Empty.ToString()) },
                    { "version", JsonValue.Create(1) },
                };
            }
        }
    }
}
