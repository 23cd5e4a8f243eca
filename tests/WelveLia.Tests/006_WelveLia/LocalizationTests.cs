using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using WelveLia.Resources;
using Xunit;

namespace WelveLia.Tests.Server;

public class LocalizationTests
{
    private static IStringLocalizer<SharedResource> Localizer()
    {
        CultureInfo.CurrentUICulture = CultureInfo.InvariantCulture;
        var services = new ServiceCollection().AddLogging().AddLocalization(o => o.ResourcesPath = "Resources");
        return services.BuildServiceProvider().GetRequiredService<IStringLocalizer<SharedResource>>();
    }

    [Fact]
    public void SharedResourceReadsTheShippedStrings()
    {
        var text = Localizer()["AdImportFailedWithReason", "timeout"];

        Assert.False(text.ResourceNotFound);
        Assert.Equal("Ad import failed with reason: timeout", text.Value);
    }

    [Fact]
    public void IdentityErrorsComeFromTheSharedStrings()
    {
        var error = new MultilanguageIdentityErrorDescriber(Localizer()).DuplicateUserName("bob");

        Assert.Equal("DuplicateUserName", error.Code);
        Assert.Equal("Duplicate user name: bob", error.Description);
    }
}
