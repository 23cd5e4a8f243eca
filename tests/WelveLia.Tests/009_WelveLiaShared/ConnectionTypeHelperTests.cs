using WelveLia.Shared.Helpers;
using Xunit;

namespace WelveLia.Tests.Shared;

public class ConnectionTypeHelperTests
{
    // ArchiMate rule matrices are keyed by relationship name: the sub type decides, then the custom type.
    [Fact]
    public void Archimate_connection_type_names_the_relationship_or_null()
    {
        Assert.Equal("Composition", ConnectionTypeHelper.GetArchimateConnectionType("archimate", "composition", null));
        Assert.Equal("Trigger", ConnectionTypeHelper.GetArchimateConnectionType("archimate", "Triggering", null));
        Assert.Equal("Association", ConnectionTypeHelper.GetArchimateConnectionType("archimate", "ArchimateAssociation", null));
        Assert.Equal("Flow", ConnectionTypeHelper.GetArchimateConnectionType("archimate", "custom", "flow"));
        Assert.Null(ConnectionTypeHelper.GetArchimateConnectionType("archimate", "dependency", "peering"));
    }
}
