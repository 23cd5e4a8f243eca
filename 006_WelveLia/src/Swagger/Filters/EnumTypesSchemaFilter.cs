/*
 * Rewrites an enum schema's description as an HTML list with one item per member, in the form
 * "value (name)", adding the text of a DescriptionAttribute when the member has one. Schemas that
 * are not OpenApiSchema instances, have no enum values or come from a non-enum type are left
 * unchanged.
 */
using System.Text.Json.Nodes;
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;

namespace WelveLia.Swagger.Filters
{
    public class EnumTypesSchemaFilter : ISchemaFilter
    {
        public void Apply(IOpenApiSchema openApiSchema, SchemaFilterContext context)
        {
            if (openApiSchema is not OpenApiSchema schema) return;
            var sb = new StringBuilder();
            var t = context.Type;
            if (schema.Enum != null && schema.Enum.Count > 0 &&
                t != null && t.IsEnum == true)
            {
                sb.Append("<p>Members:</p><ul>");

                foreach (var enumValue in t.GetEnumValuesAsUnderlyingType())
                {
                    var enumName = t.GetEnumName(enumValue);
                    // Convert.ToInt32 throws OverflowException for a long-based member whose value
                    // lies outside the int range.
                    var enumInt = Convert.ToInt32(enumValue);

                    // Only the field declared on the enum itself is used for the Description
                    // lookup.
                    var _desc = t.GetMember(enumName).FirstOrDefault(m => m.DeclaringType == t)
                        ?.GetCustomAttribute<DescriptionAttribute>()
                        ?.Description;

                    if (_desc != null)
                    {
                        sb.Append(
                            $"<li><i>{enumInt} ({enumName})</i> - {_desc}</li>");
                    }
                    else
                    {
                        sb.Append(
                            $"<li><i>{enumInt} ({enumName})</i></li>");
                    }
                }

                sb.Append("</ul>");
                // Any description already on the schema is replaced, not appended to.
                schema.Description = sb.ToString();
                sb.Clear();
            }
        }
    }
}
