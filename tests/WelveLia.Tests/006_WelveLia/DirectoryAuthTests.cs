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

    // The builtin Administrators group (two sub-authorities) and a domain of three labels.
    [Fact]
    public void BuiltinGroupSidAndThreeLabelDomainDnAreRead()
    {
        byte[] sid = [1, 2, 0, 0, 0, 0, 0, 5, 32, 0, 0, 0, 32, 2, 0, 0];
        Assert.Equal("S-1-5-32-544", ADHelper.ConvertByteToStringSid(sid));
        Assert.Equal("DC=corp,DC=example,DC=com", ADHelper.GetDomainDnStruct("corp.example.com").ToDcString());
    }

    [Fact]
    public async Task OpenIdConnectionCheckReportsAnUnreachableProvider()
    {
        var result = await new OpenIdClient(new HttpClient(), "https://127.0.0.1:1/realms/x").CheckConnectionAsync();

        Assert.False(result.IsSuccess);
        Assert.False(string.IsNullOrEmpty(result.Message));
    }
}
