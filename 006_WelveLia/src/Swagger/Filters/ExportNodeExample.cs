using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using WelveLia.PmmCore.Schema;
using Swashbuckle.AspNetCore.SwaggerGen;
namespace WelveLia.Swagger.Filters
{
    public class ExportNodeExample : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            // Only the node type is given. Other ExportNode fields get no sample value.
            if (context.Type == typeof(ExportNode))
            {
                schema.Example = new OpenApiObject
                {
                    { "type", new OpenApiString("superProcess") },
                };
            }
        }
    }
}
