using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;
using WelveLia.Swagger.Filters;
using Xunit;

namespace WelveLia.Tests.Server;

public class SwaggerFilterTests
{
    [Fact]
    public void LevelGetsItsRangeAndAnExample()
    {
        var level = new OpenApiSchema { Description = "Level" };
        var schema = new OpenApiSchema { Properties = new Dictionary<string, IOpenApiSchema> { ["level"] = level } };

        new LevelSchemaFilter().Apply(schema, new SchemaFilterContext(typeof(object), null!, null!));

        Assert.Equal("1", level.Minimum);
        Assert.Equal("30", level.Maximum);
        Assert.Equal("1", level.Example!.ToJsonString());
        Assert.Equal("Level\nAllowed range: 1..30", level.Description);
    }
}
