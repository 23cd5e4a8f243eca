/*
 * Sets a minimal example for the ExportNode schema that holds only a type of superProcess. Other
 * schemas are not changed.
 */
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using WelveLia.PmmCore.Schema;
using Swashbuckle.AspNetCore.SwaggerGen;
namespace WelveLia.Swagger.Filters
{
    public class ExportNodeExample : ISchemaFilter
    {
        public void Apply(IOpenApiSchema openApiSchema, SchemaFilterContext context)
        {
            // Only concrete OpenApiSchema instances get the example.
            if (openApiSchema is not OpenApiSchema schema) return;
            if (context.Type == typeof(ExportNode))
            {
                schema.Example = new JsonObject
                {
                    { "type", JsonValue.Create("superProcess") },
                };
            }
        }
    }
}
