using WelveLia.Domain.Common.Extensions;
using Xunit;

namespace WelveLia.Tests.Domain;

public class LTreeExtensionsTests
{
    [Fact]
    public void Row_ids_escape_to_ltree_labels_and_back()
    {
        const string rowId = "Отдел_1 A.b";

        var label = rowId.EscapeLTreeRowId();

        Assert.Matches("^[A-Za-z0-9_]+$", label);
        Assert.Equal(rowId, label.UnescapeLTreeRowId());
    }
}
