using System.ComponentModel;
using System.Reflection;
using WelveLia.Shared.Enums;
using WelveLia.Shared.Helpers;
using WelveLia.Shared.Interfaces;
using Xunit;

namespace WelveLia.Tests.WelveLiaShared;

public class NamingAndNumberingTests
{
    private sealed record Numbered(string Number) : IDottedNumbers;

    [Fact]
    public void Dotted_numbers_sort_segment_by_segment_numerically()
    {
        var sorted = new[] { "1.10", "2", "1.2", "1" }.Select(n => new Numbered(n))
            .Order(IDottedNumbers.Comparer).Select(n => n.Number);
        Assert.Equal(["1", "1.2", "1.10", "2"], sorted);
    }

    [Fact]
    public void SanitizeName_leaves_one_part_of_a_table_column_name()
    {
        Assert.Equal("Отдел_кадров_v2", NamingHelper.SanitizeName(" Отдел кадров.v2 "));
        Assert.Equal("", NamingHelper.SanitizeName(null));
    }

    [Fact]
    public void Group_frames_are_neither_selected_nor_dragged_and_roads_are_dragged()
    {
        Assert.True(MapServiceHelpers.IsGroup("group_none"));
        Assert.False(MapServiceHelpers.IsDraggable("workflow_group"));
        Assert.True(MapServiceHelpers.IsDraggable("horizontalRoad"));
        Assert.False(MapServiceHelpers.IsDetachedGroupElement("task"));
    }

    [Fact]
    public void Each_approval_state_prints_as_the_member_with_its_display_text()
    {
        // The aliases share values; ToString must still name the member that has the Description.
        foreach (var state in Enum.GetValues<ApprovalState>())
            Assert.NotNull(typeof(ApprovalState).GetField(state.ToString())!.GetCustomAttribute<DescriptionAttribute>());
    }
}
