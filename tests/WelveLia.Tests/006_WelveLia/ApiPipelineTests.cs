using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QLicenseCore;
using WelveLia.ApiControllers.TaskMining;
using WelveLia.Application.DTOs.Core.Identity;
using WelveLia.Domain.ProcessModeling.Enums;
using WelveLia.Export;
using WelveLia.Infrastructure.Auth.Policies;
using WelveLia.PmmCore.Schema;
using WelveLia.PmmTools;
using WelveLia.Services.Interfaces;
using Xunit;

namespace WelveLia.Tests.Server;

public class ApiPipelineTests
{
    // A signed-in user with no licence: the licensed calendar endpoint answers 403 through the
    // server's policy provider (BaseLicensedResource asks for LicensedForEdit) and licence handler.
    [Fact]
    public async Task LicensedEndpoint_UserWithoutLicence_Forbidden()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        builder.Logging.ClearProviders();
        builder.Services.AddControllers().AddApplicationPart(typeof(TaskRecorderCalendarApiController).Assembly);
        builder.Services.AddAuthentication("Test").AddScheme<AuthenticationSchemeOptions, SignedIn>("Test", null);
        builder.Services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
        builder.Services.AddScoped<IAuthorizationHandler, LicenseAuthorizationHandler>();
        builder.Services.AddScoped(_ => Answers.Create<IUsersService>());
        builder.Services.AddScoped(_ => Answers.Create<ILicenseCheckerService>());
        await using var app = builder.Build();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        await app.StartAsync();

        var response = await app.GetTestClient().GetAsync("/api/v0/task-recorder-calendar");

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains(PMLicenseTypes.LicensedForEdit, Answers.AskedLicences);
    }

    // The configuration package (JSON_PAKC) is written by the .pmc exporter: main.xml and pm/configuration.xml.
    [Fact]
    public async Task DataExporter_ConfigurationPackage_WritesPmcArchive()
    {
        var bytes = await new DataExporter(PsFileFormat.JSON_PAKC, PSExportModel.Create(new Configuration(), null)).GetFileByteArray();

        using var zip = new ZipArchive(new MemoryStream(bytes));
        Assert.Equal(["main.xml", "pm/configuration.xml"], zip.Entries.Select(e => e.FullName).Order());
    }

    // A sheet of 28 columns: the spreadsheet exporter names the last header's column AB.
    [Fact]
    public async Task DataExporter_Excel_28Columns_LastHeaderInColumnAB()
    {
        var headers = Enumerable.Range(1, 28).Select(i => new WelveLia.Export.Excel.ExcelSheetTableHeaderDto($"H{i}", DocumentFormat.OpenXml.Spreadsheet.CellValues.String)).ToList();
        var bytes = await new DataExporter(PsFileFormat.Excel, new WelveLia.Export.Excel.ExcelSheetDataDto("Wide", headers, [])).GetFileByteArray();

        using var book = new ClosedXML.Excel.XLWorkbook(new MemoryStream(bytes));
        Assert.Equal("H28", book.Worksheet(1).Cell("AB1").GetString());
    }

    // A format with no importer is refused at construction.
    [Fact]
    public void DataImporter_FormatWithoutImporter_Throws()
    {
        var settings = new WelveLia.Import.DataImporterSettings { Notation = "bpmn", Format = PsFileFormat.docx };
        Assert.Throws<NotImplementedException>(() => new WelveLia.Import.DataImporter(settings, new Localizer()));
    }

    sealed class Localizer : Microsoft.Extensions.Localization.IStringLocalizer<WelveLia.SharedResource>
    {
        public Microsoft.Extensions.Localization.LocalizedString this[string name] => new(name, name);
        public Microsoft.Extensions.Localization.LocalizedString this[string name, params object[] arguments] => new(name, name);
        public IEnumerable<Microsoft.Extensions.Localization.LocalizedString> GetAllStrings(bool includeParentCultures) => [];
    }

    sealed class SignedIn(IOptionsMonitor<AuthenticationSchemeOptions> o, ILoggerFactory l, UrlEncoder e)
        : AuthenticationHandler<AuthenticationSchemeOptions>(o, l, e)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync() =>
            Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(
                [new Claim(ClaimTypes.Name, "nolicence"), new Claim(ClaimTypes.NameIdentifier, Guid.NewGuid().ToString())], "Test")), "Test")));
    }

    // The users service answers GetUserIdByName with the name, as the server's does for an unknown
    // user; the licence checker finds no licence (no licence row, as for a new user).
    public class Answers : DispatchProxy
    {
        public static readonly List<PMLicenseTypes> AskedLicences = [];
        public static T Create<T>() where T : class => Create<T, Answers>();
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IUsersService.GetUserIdByName) => Task.FromResult((string?)args![0]),
            nameof(ILicenseCheckerService.IsLicensed) => Task.FromResult(Record((PMLicenseTypes)args![1]!)),
            _ => throw new NotSupportedException(method.Name)
        };
        static bool Record(PMLicenseTypes type) { lock (AskedLicences) AskedLicences.Add(type); return false; }
    }
}
