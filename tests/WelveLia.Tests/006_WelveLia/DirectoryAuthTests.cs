using WelveLia.Helpers;
using WelveLia.Infrastructure.Auth;
using Xunit;

namespace WelveLia.Tests.Server;

public class DirectoryAuthTests
{
    [Fact]
    public void LdapFilterValuesAreEscapedAndBareFiltersWrapped()
    {
        Assert.Equal(@"a\2a\28b\29\5cc\00", ADHelper.EscapeLdapString("a*(b)\\c\0"));
        Assert.Equal("(objectClass=user)", ADHelper.WrapLdapFilter("objectClass=user"));
        Assert.Equal("(&(a=1)(b=2))", ADHelper.WrapLdapFilter("(&(a=1)(b=2))"));
        Assert.Equal("", ADHelper.WrapLdapFilter(null!));
    }

    [Fact]
    public async Task OpenIdConnectionCheckReportsAnUnreachableProvider()
    {
        var result = await new OpenIdClient(new HttpClient(), "https://127.0.0.1:1/realms/x").CheckConnectionAsync();

        Assert.False(result.IsSuccess);
        Assert.False(string.IsNullOrEmpty(result.Message));
    }
}
