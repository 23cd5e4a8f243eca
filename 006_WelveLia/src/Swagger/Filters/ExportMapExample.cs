/*
 * Gives the ExportMap schema an example body with a workflow notation, a null parentNodeId and two
 * superProcess nodes, so the API document shows a filled-in map. Other schemas are untouched.
 */
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using WelveLia.PmmCore.Schema;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
namespace WelveLia.Swagger.Filters
{
    public class ExportMapExample : ISchemaFilter
    {
        public void Apply(IOpenApiSchema openApiSchema, SchemaFilterContext context)
        {
            if (openApiSchema is not OpenApiSchema schema) return;
            if (context.Type == typeof(ExportMap))
            {
                // Most keys come from lowercasing member names, which gives notation, type, id,
                // text, width, height and properties, while parentNodeId and nodes keep their
                // camel case. Each node id is a new Guid.NewGuid value, so the ids change every
                // time the filter runs on this schema. The first node carries a properties array
                // holding one displayName/value pair, both set to empty strings. The second node
                // has no properties key at all. The parentNodeId entry holds a null JsonNode and
                // is written as JSON null.
                schema.Example = new JsonObject
                {
                    { "Notation".ToLower(), JsonValue.Create("workflow") },
                    { "parentNodeId" , null },
                    {
                        "nodes", new JsonArray
                        {
                            new JsonObject
                            {
                                { "Type".ToLower(), JsonValue.Create("superProcess") },
                                { "Id".ToLower() , JsonValue.Create($"{Guid.NewGuid().ToString()}") },
                                { "Text".ToLower(), JsonValue.Create("Процесс 1") },
                                { "Width".ToLower() , JsonValue.Create(156) },
                                { "Height".ToLower(), JsonValue.Create(108) },
                                {
                                    "Properties".ToLower(), new JsonArray
                                    {
                                        new JsonObject
                                        {
                                            { "displayName", JsonValue.Create("") },
                                            { "value", JsonValue.Create("") }
                                        },
                                    }
                                },
                            },
                            new JsonObject
                            {
                                { "Type".ToLower(), JsonValue.Create("superProcess") },
                                { "Id".ToLower() , JsonValue.Create($"{Guid.NewGuid().ToString()}") },
                                { "Text".ToLower(), JsonValue.Create("Процесс 2") },
                                { "Width".ToLower() , JsonValue.Create(156) },
                                { "Height".ToLower(), JsonValue.Create(108) },
                            },
                        }
                    },
                };
            }
        }
    }
}
