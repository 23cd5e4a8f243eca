using WelveLia.ViewModels.Map;
using Xunit;

namespace WelveLia.Tests.Server;

public class NodePropertyStateViewModelTests
{
    private static readonly PropertyWithInheritanceDto Dto = new()
    {
        PropertyId = Guid.NewGuid(), PropertyTemplateId = 7, Value = "42", AdditionalValue = "h",
        FileEntities = [], IsInherited = true, IsAllowToEdit = false
    };

    [Fact]
    public void Hidden_values_keep_the_row_but_drop_its_values()
    {
        var hidden = new NodePropertyStateViewModel(Dto, hideValues: true);
        Assert.Equal((7, true, false), (hidden.PropertyTemplateId, hidden.IsInherited, hidden.IsAllowToEdit));
        Assert.Null(hidden.Value);
        Assert.Null(hidden.AdditionalValue);
        Assert.Null(hidden.FileEntities);

        var shown = new NodePropertyStateViewModel(Dto, hideValues: false);
        Assert.Equal(("42", "h"), (shown.Value, shown.AdditionalValue));
        Assert.NotNull(shown.FileEntities);
    }
}
