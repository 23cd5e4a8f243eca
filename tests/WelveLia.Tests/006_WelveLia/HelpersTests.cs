using System.Text;
using Microsoft.AspNetCore.Http;
using WelveLia.Application.DTOs.DataSets;
using WelveLia.Domain.TaskRecorder.Entities;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Helpers;
using WelveLia.Helpers.DataSets.Import;
using WelveLia.Helpers.DocPreprocessor;
using WelveLia.Helpers.DocPreprocessor.Converters;
using WelveLia.Helpers.TaskMining;
using WelveLia.Services.TaskMining;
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

    // A CSV import whose only mapped column is the fourth one keeps that column's values.
    [Fact]
    public async Task CsvImportReadsAMappedColumnPastTheMappingCount()
    {
        var bytes = Encoding.UTF8.GetBytes("a,b,c,code\n1,2,3,K-1\n4,5,6,K-2\n");
        var file = new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "units.csv");

        var tables = await ConvertDataSetsFile.ConvertCsvFileToData(file, CancellationToken.None,
            [new MatchDataSetField { ColumnAlias = "Code", FileIndexColumn = 3 }]);

        Assert.Equal(["K-1", "K-2"], tables.Single().Rows.Select(r => r.Columns["Code"]));
    }

    // A spreadsheet gives its key cells as numbers: the stored key "7" is kept, not marked for deletion.
    [Fact]
    public void OrgStructureKeyGivenAsANumberIsNotDeleted()
    {
        var existing = new List<Dictionary<string, string>> { new() { ["Id"] = "7", ["ParentId"] = "1" } };
        var fromFile = new List<Dictionary<string, object>> { new() { ["Id"] = 7, ["ParentId"] = 1 } };

        Assert.Empty(ImportOrgStructureHelper.GetKeysToDelete(existing, fromFile));
    }

    // An e-mail with digits in it is masked whole by the markup's and the ranked actions' normalizing.
    [Fact]
    public void MailWithDigitsIsMasked()
    {
        Assert.Equal("to mail@mail.com at <x>", TextProcessHelper.NormalizeText("To ivan1@mail2.ru at 10"));
        var normalized = new RankedActionsService(null!, null!).GetNormalizedEvent(new TaskRecorderProjectLogEvent { Info = "To ivan1@mail2.ru", ProcessName = "p" });
        Assert.Equal("to mail@mail.com", normalized.Info);
    }

    // Without the public suffix list (offline here) a host is given back as it is, on each call; a program name gives none.
    [Fact]
    public void DomainOfAUrlWithOrWithoutTheSuffixList()
    {
        Assert.Null(UrlHelper.ExtractDomain("excel"));
        Assert.EndsWith("example.com", UrlHelper.ExtractDomain("https://mail.example.com/inbox"));
        Assert.EndsWith("example.com", UrlHelper.ExtractDomain("mail.example.com"));
    }
}
