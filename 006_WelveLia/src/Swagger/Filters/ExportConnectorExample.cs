/*
 * Gives the ExportConnector schema a fixed example body for the generated API document. Every
 * other schema passes through unchanged.
 */
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using WelveLia.PmmCore.Schema;
using Swashbuckle.AspNetCore.SwaggerGen;
namespace WelveLia.Swagger.Filters
{
    public class ExportConnectorExample : ISchemaFilter
    {
        public void Apply(IOpenApiSchema openApiSchema, SchemaFilterContext context)
        {
            if (openApiSchema is not OpenApiSchema schema) return;
            if (context.Type == typeof(ExportConnector))
            {
                // sourcePoint and targetNodeId are written as strings. The anchors use relX and
                // relY pairs: the source sits at relX 1, relY 0.5 and the target at relX 0, relY
                // 0.5.
                schema.Example = new JsonObject
                {
                    { "type", JsonValue.Create("step") },
                    { "sourcePoint", JsonValue.Create("4") },
                    { "targetNodeId", JsonValue.Create("7") },
                    {
                        "sourceAnchor", new JsonObject
                        {
                            { "relX", JsonValue.Create(1) },
                            { "relY", JsonValue.Create(0.5) }
                        }
                    },
                    {
                        "targetAnchor", new JsonObject
                        {
                            { "relX", JsonValue.Create(0) },
                            { "relY", JsonValue.Create(0.5) }
                        }
                    },
                };
            }
        }
    }
}
