using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using WelveLia.PmmCore.Schema;
using Swashbuckle.AspNetCore.SwaggerGen;
namespace WelveLia.Swagger.Filters
{
    public class ExportConnectorExample : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            // Exact type match, so types derived from ExportConnector get no example.
            if (context.Type == typeof(ExportConnector))
            {
                // sourcePoint and targetNodeId are sent as strings, not numbers. This replaces any
                // example set earlier for the schema.
                schema.Example = new OpenApiObject
                {
                    { "type", new OpenApiString("step") },
                    { "sourcePoint", new OpenApiString("4") },
                    { "targetNodeId", new OpenApiString("7") },
                    {
                        "sourceAnchor", new OpenApiObject
                        {
                            { "relX", new OpenApiDouble(1) },
                            { "relY", new OpenApiDouble(0.5) }
                        }
                    },
                    {
                        "targetAnchor", new OpenApiObject
                        {
                            { "relX", new OpenApiDouble(0) },
                            { "relY", new OpenApiDouble(0.5) }
                        }
                    },
                };
            }
        }
    }
}
