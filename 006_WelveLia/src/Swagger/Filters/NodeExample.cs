using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using WelveLia.ViewModels.Map;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
namespace WelveLia.Swagger.Filters
{
    public class NodeExample : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            if (context.Type == typeof(NodeViewModel))
            {
                // A fixed id keeps this example identical across document builds, unlike the
                // generated ids in ExportMapExample.
                schema.Example = new OpenApiObject
                {
                    { "id", new OpenApiString(Guid.Empty.ToString()) },
                    { "version", new OpenApiInteger(1) },
                };
            }
        }
    }
}
