using WelveLia.AI.Models.Ocel;
using Xunit;

namespace WelveLia.Tests.AI;

public class AttributeFilterTokensTests
{
    [Fact]
    public void EveryOperatorWrittenAsTextParsesBack()
    {
        foreach (var op in Enum.GetValues<AttributeFilterOp>())
        {
            Assert.True(AttributeFilterTokens.TryParseOp(" " + AttributeFilterTokens.OpToken(op).ToUpperInvariant() + " ", out var parsed));
            Assert.Equal(op, parsed);
        }
    }

    [Fact]
    public void UnknownOperatorFallsBackToEqualsAndFails()
    {
        Assert.False(AttributeFilterTokens.TryParseOp("like", out var op));
        Assert.Equal(AttributeFilterOp.Equals, op);
        Assert.Equal(AttributeFilterScope.Case, AttributeFilterTokens.ParseScope(null));
        Assert.Equal(AttributeFilterScope.Event, AttributeFilterTokens.ParseScope(" Event "));
    }
}
