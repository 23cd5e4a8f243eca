using System.Text;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Helpers;
using WelveLia.Helpers.DocPreprocessor;
using WelveLia.Helpers.DocPreprocessor.Converters;
using Xunit;

namespace WelveLia.Tests.Server;

public class HelpersTests
{
    [Fact]
    public async Task PlainTextBecomesHeadingNumberedListAndParagraph()
    {
        var text = "Title\n=====\n1) first\n2. second\nplain words here";
        var result = await new TxtToMarkdownConverter().ConvertAsync(new MemoryStream(Encoding.UTF8.GetBytes(text)), "a.txt");

        Assert.Equal([FragmentType.Heading, FragmentType.ListItem, FragmentType.ListItem, FragmentType.Paragraph],
            result.Fragments.Select(f => f.Type));
        Assert.All(result.Fragments.Where(f => f.Type == FragmentType.ListItem), f => Assert.True(f.Ordered));
        Assert.Contains("# Title", result.Markdown);
        Assert.Contains("1. first", result.Markdown);
        Assert.Contains("2. second", result.Markdown);
    }

    [Fact]
    public void BrigadeListAbsenceCoversWholeUtcDaysOthersStayAsGiven()
    {
        var start = new DateTime(2026, 3, 2, 9, 30, 0, DateTimeKind.Local);
        var end = new DateTime(2026, 3, 4, 18, 0, 0, DateTimeKind.Local);

        var (s, e) = ScheduleTimeHelper.NormalizeAbsenceDates(start, end, AbsenceType.BrigadeList);
        Assert.Equal(new DateTime(2026, 3, 2, 0, 0, 0, DateTimeKind.Utc), s);
        Assert.Equal(new DateTime(2026, 3, 5, 0, 0, 0, DateTimeKind.Utc), e);
        Assert.Equal(DateTimeKind.Utc, e.Kind);

        Assert.Equal((start, end), ScheduleTimeHelper.NormalizeAbsenceDates(start, end, AbsenceType.Vacation));
    }
}
