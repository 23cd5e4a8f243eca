using Mapster;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Mappings;
using Xunit;

namespace WelveLia.Tests.Server;

public class NotationElementMappingTests
{
    // A notation element with a node template maps to its DTO with the template's id and the default text kept.
    [Fact]
    public void Element_ToDto_KeepsDefaultText()
    {
        var config = new TypeAdapterConfig();
        config.Apply(new NotationElementsProfile());
        var element = new NotationElement { Id = 1, Name = "task", DisplayName = "Task", Type = "node", SubType = "task",
            NodeTemplates = [new NodeTemplate { Id = 4 }], LevelSettings = [], PropertyTemplates = [], Styles = new NotationElementStyles() };

        var dto = element.Adapt<NotationElementDTO>(config);

        Assert.Equal([4], dto.NodeTemplates);
        Assert.True(dto.DefaultText);
    }
}
