using Microsoft.OpenApi.Any;
using Microsoft.OpenApi.Models;
using WelveLia.PmmCore.Schema;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
namespace WelveLia.Swagger.Filters
{
    public class ExportMapExample : ISchemaFilter
    {
        public void Apply(OpenApiSchema schema, SchemaFilterContext context)
        {
            // Exact type match, so derived types get no example.
            if (context.Type == typeof(ExportMap))
            {
                // Keys are lowercased at run time with the current culture so they match camelCase
                // names, e.g. "Width" becomes "width". Each document build produces fresh node
                // ids, and the two nodes never share one. Only the first node carries a properties
                // list. parentNodeId is sent as a null string.
                schema.Example = new OpenApiObject
                {
                    { "Notation".ToLower(), new OpenApiString("workflow") },
                    { "parentNodeId" , new OpenApiString(null) },
                    {
                        "nodes", new OpenApiArray
                        {
                            new OpenApiObject
                            {
                                { "Type".ToLower(), new OpenApiString("superProcess") },
                                { "Id".ToLower() , new OpenApiString($"{Guid.NewGuid().ToString()}") },
                                { "Text".ToLower(), new OpenApiString("Процесс 1") },
                                { "Width".ToLower() , new OpenApiInteger(156) },
                                { "Height".ToLower(), new OpenApiInteger(108) },
                                {
                                    "Properties".ToLower(), new OpenApiArray
                                    {
                                        new OpenApiObject
                                        {
                                            { "displayName", new OpenApiString("") },
                                            { "value", new OpenApiString("") }
                                        },
                                    }
                                },
                            },
                            new OpenApiObject
                            {
                                { "Type".ToLower(), new OpenApiString("superProcess") },
                                { "Id".ToLower() , new OpenApiString($"{Guid.NewGuid().ToString()}") },
                                { "Text".ToLower(), new OpenApiString("Процесс 2") },
                                { "Width".ToLower() , new OpenApiInteger(156) },
                                { "Height".ToLower(), new OpenApiInteger(108) },
                            },
                        }
                    },
                };
            }
        }
    }
}
