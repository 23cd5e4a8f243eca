using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Application.DTOs.ProcessModeling.NodesMap;
using WelveLia.Services.AiWizard;
using Xunit;

namespace WelveLia.Tests.AiWizard;

public class AutoMapSuggestionServiceTests
{
    [Fact]
    public async Task Each_map_goes_to_the_node_sharing_most_words_and_unmatched_maps_are_left_out()
    {
        var purchase = new TreeNodeInfoDto { Id = Guid.NewGuid(), Number = "1.2", Text = "Закупка сырья у поставщиков" };
        var sales = new TreeNodeInfoDto { Id = Guid.NewGuid(), Number = "2", Text = "Продажи" };
        var request = new SuggestMapMappingsRequestDto
        {
            ProcessMaps = [new ProcessMapDto { Name = "Закупка сырья" }, new ProcessMapDto { Name = "Отпуск" }],
            TreeNodes = [sales, purchase],
        };

        var result = await new AutoMapSuggestionService().SuggestMappingsAsync(request);

        Assert.True(result.Success);
        Assert.Equal($"Закупка сырья → 1.2 Закупка сырья у поставщиков ({purchase.Id})", result.Message);
    }

    [Fact]
    public async Task No_shared_words_is_no_success()
    {
        var request = new SuggestMapMappingsRequestDto
        {
            ProcessMaps = [new ProcessMapDto { Name = "Отпуск" }],
            TreeNodes = [new TreeNodeInfoDto { Id = Guid.NewGuid(), Number = "1", Text = "Продажи" }],
        };

        Assert.False((await new AutoMapSuggestionService().SuggestMappingsAsync(request)).Success);
    }
}
