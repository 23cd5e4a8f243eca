using WelveLia.PmmCore.Schema;
using WelveLia.Shared.Helpers;
using WelveLia.Shared.Models;
using Xunit;

namespace WelveLia.Tests.PmmCore;

public class ConnectionPointHelperTests
{
    private static readonly RectangleD Box = new(100, 100, 200, 100);

    [Theory]
    [InlineData(200, 100, 2, 1)]   // top middle
    [InlineData(300, 125, 22, 24)] // right, upper quarter
    [InlineData(150, 205, 15, 21)] // bottom, left quarter (5px out)
    [InlineData(95, 150, 6, 7)]    // left middle
    public void BorderPointGivesNearestSourceAndTargetIndex(double x, double y, int source, int target)
    {
        Assert.Equal(source, ConnectionPointHelper.GetSourcePointIndex(new PointD(x, y), Box));
        Assert.Equal(target, ConnectionPointHelper.GetTargetPointIndex(new PointD(x, y), Box));
    }

    [Fact]
    public void WithoutPointTheDefaultsAreRightToLeft() =>
        Assert.Equal((4, 7), (ConnectionPointHelper.GetSourcePointIndex(null, Box), ConnectionPointHelper.GetTargetPointIndex(null, Box)));

    [Fact]
    public void AnchorIsFractionOfBoundsClampedToBorder()
    {
        var anchor = ExportConnectorAnchor.FromWaypoint(new PointD(150, 205), Box)!;
        Assert.Equal((0.25, 1d), (anchor.RelX, anchor.RelY));
        Assert.Null(ExportConnectorAnchor.FromWaypoint(null, Box));
    }
}
