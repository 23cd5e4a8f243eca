using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using QLicenseCore;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity;
using Xunit;
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

/// <summary>Users, roles, sign-in, settings, audit, notifications, search and files through requests to the started server.</summary>
[Collection("Server")]
public class JobsUsersTests(JobsUsersTests.TestDirectory directory) : IClassFixture<JobsUsersTests.TestDirectory>
{
    /// <summary>A throwaway directory: Debian's slapd on a free port of 127.0.0.1 with one person, stopped after these tests.</summary>
    public sealed class TestDirectory : IDisposable
    {
        string? dir;

        /// <summary>The directory's port; null when slapd is not installed.</summary>
        public Lazy<Task<int?>> Port { get; }

        public TestDirectory() => Port = new(StartAsync);

        async Task<int?> StartAsync()
        {
            if (!File.Exists("/usr/sbin/slapd")) return null;
            dir = Directory.CreateTempSubdirectory("slapd").FullName;
            Directory.CreateDirectory(Path.Combine(dir, "db"));
            await File.WriteAllTextAsync(Path.Combine(dir, "slapd.conf"), $"""
                include /etc/ldap/schema/core.schema
                include /etc/ldap/schema/cosine.schema
                include /etc/ldap/schema/inetorgperson.schema
                pidfile {dir}/slapd.pid
                modulepath /usr/lib/ldap
                moduleload back_mdb
                database mdb
                suffix "dc=welvelia,dc=test"
                rootdn "cn=admin,dc=welvelia,dc=test"
                rootpw secret
                directory {dir}/db
                """);
            await File.WriteAllTextAsync(Path.Combine(dir, "data.ldif"), """
                dn: dc=welvelia,dc=test
                objectClass: dcObject
                objectClass: organization
                o: WelveLia test
                dc: welvelia

                dn: uid=irina,dc=welvelia,dc=test
                objectClass: inetOrgPerson
                uid: irina
                cn: Irina Ldap
                sn: Ldap
                mail: irina@welvelia.test
                """);
            var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The data goes in offline; then slapd starts as a daemon once it listens.
            foreach (var arguments in new[] { $"-T add -f {dir}/slapd.conf -l {dir}/data.ldif", $"-f {dir}/slapd.conf -h ldap://127.0.0.1:{port}/" })
            {
                using var slapd = System.Diagnostics.Process.Start("/usr/sbin/slapd", arguments)!;
                await slapd.WaitForExitAsync();
                Assert.Equal(0, slapd.ExitCode);
            }
            return port;
        }

        public void Dispose()
        {
            if (dir is null) return;
            if (File.Exists(Path.Combine(dir, "slapd.pid")))
                System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(Path.Combine(dir, "slapd.pid")).Trim())).Kill();
            Directory.Delete(dir, true);
        }
    }

    static bool editLicence;

    // The admin with the licence rows that these endpoints ask for (LicensedForEdit for reads, Professional for changes).
    static async Task<(ServerFixture, HttpClient)?> Admin()
    {
        if (await ServerFixture.Shared is not { } server) return null;
        if (!editLicence) editLicence = await server.AdminClientAsync(PMLicenseTypes.LicensedForEdit) is not null;
        // A sign-in blocks the user's earlier tokens, and a token issued within the same second is the same string.
        await Task.Delay(1000);
        return (server, await server.AdminClientAsync(PMLicenseTypes.Professional));
    }

    // A client of the started server that keeps no cookies and follows no redirect.
    static HttpClient Plain(ServerFixture server) =>
        new(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false }) { BaseAddress = server.CreateClient().BaseAddress };

    // A user with the built-in Basic role, in the given groups; its id.
    internal static async Task<string> CreateUser(HttpClient client, string name, params int[] groups)
    {
        var basic = (await Json(client.GetAsync("api/v0/user-roles/user-roles"))).EnumerateArray().Single(r => r.GetProperty("code").GetString() == "Basic");
        var created = await Json(client.PostAsJsonAsync("api/v0/users", new
        {
            userName = name, displayName = name, email = $"{name}@example.org", password = "Passw0rd!x", password_confirm = "Passw0rd!x",
            role = basic.GetProperty("id").GetString(), groups,
        }));
        return created.GetProperty("id").GetString()!;
    }

    internal static Task<HttpResponseMessage> SignIn(HttpClient client, string userName, string password) =>
        client.PostAsJsonAsync("api/v0/auth/token", new { userName, password });

    static Task<JsonElement> SaveSettings(HttpClient client, string key, object settings) =>
        Json(client.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object> { [key] = new { settings } }));

    static Task<JsonElement> EnableRefreshTokens(HttpClient client) =>
        SaveSettings(client, "tokenlifetime", new Dictionary<string, object> { ["EnabledRefreshToken"] = new { value = "true" } });

    // The admin signs in, refreshes with the cookie's refresh token and signs out (that token is then refused); a wrong
    // password and a user without a licence are refused, the latter with the licence service's own answer; an OpenID
    // provider's error is kept under the id that the callback's redirect names. A user's sign-in and sign-out open and close
    // its Entry in the session log.
    [Fact]
    public async Task SignInRefreshSignOutAndRefusals()
    {
        if (await Admin() is not var (server, admin)) return;
        await EnableRefreshTokens(admin);
        var client = Plain(server);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36");
        await Task.Delay(1000);
        var login = await SignIn(client, "admin", "Admin1Default@");
        Assert.True(login.IsSuccessStatusCode);
        var cookie = login.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("RefreshToken=")).Split(';')[0];

        await Task.Delay(1000);
        using var refresh = new HttpRequestMessage(HttpMethod.Post, "api/v0/auth/refresh-token") { Headers = { { "Cookie", cookie } } };
        var token = (await Json(client.SendAsync(refresh))).GetProperty("accessToken").GetString();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal("admin", (await Json(client.GetAsync("api/v0/profile"))).GetProperty("userName").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/v0/auth/logout", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/v0/profile")).StatusCode);
        client.DefaultRequestHeaders.Authorization = null;

        var wrong = await SignIn(client, "admin", "not-the-password");
        Assert.Equal(HttpStatusCode.UnprocessableEntity, wrong.StatusCode);
        Assert.Contains("Invalid credentials", await wrong.Content.ReadAsStringAsync());
        var name = Unique("nolic");
        var admin2 = (await Admin())!.Value.Item2;
        // The sign-in's session, closed by the refresh, and the refresh's, closed by the sign-out: none of the admin's is active.
        async Task<JsonElement.ArrayEnumerator> Sessions(string list) =>
            (await Json(admin2.GetAsync($"api/v0/user-sessions/{list}?SearchText=admin&Pager.CurrentPage=1&Pager.CountOnPage=50"))).GetProperty("data").EnumerateArray();
        Assert.Empty(await Sessions("active"));
        Assert.Equal(2, (await Sessions("completed")).Count(s => s.GetProperty("webClient").GetString()!.StartsWith("Chrome")));
        await CreateUser(admin2, name);
        var refused = await SignIn(client, name, "Passw0rd!x");
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Contains("UserNotHasLicense", await refused.Content.ReadAsStringAsync());

        // The session log: a user's sign-in opens its Entry, the sign-out sets its exit time.
        var visitor = Unique("visitor");
        await GiveLicence(server, await CreateUser(admin2, visitor), PMLicenseTypes.LicensedForEdit, LicenseStatus.Valid, TimeSpan.FromDays(1));
        client.DefaultRequestHeaders.Authorization = new("Bearer", (await Json(SignIn(client, visitor, "Passw0rd!x"))).GetProperty("accessToken").GetString());
        async Task<JsonElement> Entry() => (await Json(admin2.PostAsJsonAsync("api/v0/audits/get-records", new { searchText = visitor, pager = new { currentPage = 1, countOnPage = 10 } })))
            .GetProperty("auditRecords").EnumerateArray().Single(r => r.GetProperty("section").GetString() == "System");
        Assert.Equal(JsonValueKind.Null, (await Entry()).GetProperty("exitTime").ValueKind);
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/v0/auth/logout", null)).StatusCode);
        Assert.NotEqual(JsonValueKind.Null, (await Entry()).GetProperty("exitTime").ValueKind);
        client.DefaultRequestHeaders.Authorization = null;

        var callback = await client.GetAsync("api/v0/ex-auth/auth-openid-callback/1?error=access_denied");
        var errorId = callback.Headers.Location!.OriginalString.Split("errorId=")[1];
        Assert.Equal("access_denied", await client.GetStringAsync($"api/v0/ex-auth/auth-openid/errors/{errorId}/description"));

        // OpenID: a connector to the test's provider is checked and stored; a licensed user signs in through it (PKCE, state,
        // nonce), is linked to the provider with its e-mail, reads its own profile with the refreshed token; the state works once.
        var oidcName = Unique("olga");
        using var provider = TestOpenIdProvider.Start(oidcName, $"{oidcName}@provider.test");
        if (provider is null) return;
        admin = (await Admin())!.Value.Item2;
        await GiveLicence(server, await CreateUser(admin, oidcName), PMLicenseTypes.LicensedForEdit, LicenseStatus.Valid, TimeSpan.FromDays(1));
        var connector = new
        {
            id = 0, name = "Test provider", description = "oauth2-mock-server", isEnabled = true, type = "OpenId",
            settings = new { url = $"https://127.0.0.1:{provider.Port}", clientId = "welvelia", clientSecret = "secret", claimsMapping = new Dictionary<string, string> { ["Name"] = "name", ["Email"] = "email" } },
        };
        var check = await Json(admin.PostAsJsonAsync("api/v0/settings/user-connector/check-connection", connector));
        Assert.Equal("User connector connection check success", check.GetProperty("message").GetString());
        var connectorId = (await Json(admin.PostAsJsonAsync("api/v0/settings/user-connector", connector))).GetProperty("data").GetProperty("id").GetInt32();
        Assert.Equal(connectorId, (await Json(client.GetAsync("api/v0/login-settings"))).GetProperty("openid").EnumerateArray().Single().GetProperty("id").GetInt32());
        Assert.Empty((await Json(admin.PostAsJsonAsync("api/v0/settings/user-connector/list", new { type = "OpenId", searchText = "provider (", pager = new { currentPage = 1, countOnPage = 50 } }))).GetProperty("userConnectors").EnumerateArray());

        try
        {
            var authorize = (await client.GetAsync($"api/v0/ex-auth/auth-openid/{connectorId}")).Headers.Location!;
            Assert.Equal((provider.Port, "/authorize"), (authorize.Port, authorize.AbsolutePath));
            using var browser = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false });
            var back = (await browser.GetAsync(authorize)).Headers.Location!;
            var signedIn = await client.GetAsync(back);
            Assert.Equal("/login?source=openid", signedIn.Headers.Location!.OriginalString);
            var oidcCookie = signedIn.Headers.GetValues("Set-Cookie").Single(c => c.StartsWith("RefreshToken=")).Split(';')[0];
            await Task.Delay(1000);
            using var oidcRefresh = new HttpRequestMessage(HttpMethod.Post, "api/v0/auth/refresh-token") { Headers = { { "Cookie", oidcCookie } } };
            client.DefaultRequestHeaders.Authorization = new("Bearer", (await Json(client.SendAsync(oidcRefresh))).GetProperty("accessToken").GetString());
            var profile = await Json(client.GetAsync("api/v0/profile"));
            Assert.Equal((oidcName, $"{oidcName}@provider.test"), (profile.GetProperty("userName").GetString(), profile.GetProperty("email").GetString()));
            client.DefaultRequestHeaders.Authorization = null;

            var again = (await client.GetAsync(back)).Headers.Location!.OriginalString;
            Assert.Equal("Open ID authorization attempt not found", await client.GetStringAsync($"api/v0/ex-auth/auth-openid/errors/{again.Split("errorId=")[1]}/description"));
        }
        finally
        {
            // Switched off again: the login page offers every enabled connector.
            await Json(admin.PutAsJsonAsync($"api/v0/settings/user-connector/{connectorId}", connector with { id = connectorId, isEnabled = false }));
        }
    }

    /// <summary>
    /// npm's oauth2-mock-server (tests/OpenIdProvider, installed by npm ci there) over HTTPS on a free port of 127.0.0.1 (its
    /// issuer named localhost), its id tokens carrying the given name and e-mail; its certificate is made here and trusted in
    /// this user's .NET root store while it runs. Null when its packages are not installed.
    /// </summary>
    sealed class TestOpenIdProvider : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("oidc").FullName;
        readonly X509Certificate2 certificate;
        readonly System.Diagnostics.Process node;

        public int Port { get; }

        TestOpenIdProvider(string script, string name, string email)
        {
            certificate = SelfSignedPem(dir);
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
            node = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("node", [script, Path.Combine(dir, "cert.pem"), Path.Combine(dir, "key.pem"), name, email]) { RedirectStandardOutput = true })!;
            Port = int.Parse(node.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the OpenID provider did not start"));
        }

        public static TestOpenIdProvider? Start(string name, string email)
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "WelveLia.slnx"))) dir = Path.GetDirectoryName(dir)!;
            dir = Path.Combine(dir, "tests", "OpenIdProvider");
            return Directory.Exists(Path.Combine(dir, "node_modules", "oauth2-mock-server")) ? new(Path.Combine(dir, "provider.mjs"), name, email) : null;
        }

        public void Dispose()
        {
            node.Kill();
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(certificate);
            }
            Directory.Delete(dir, true);
        }
    }

    // Two users are created and found by their e-mail domain; one's password is changed; the Excel export lists both.
    [Fact]
    public async Task UsersCreatedFoundExportedAndPasswordChanged()
    {
        if (await Admin() is not var (server, client)) return;
        var (anna, boris) = (Unique("anna"), Unique("boris"));
        var annaId = await CreateUser(client, anna);
        await CreateUser(client, boris);

        var found = await Json(client.PostAsJsonAsync("api/v0/users/search", new { searchText = "example.org", pager = new { currentPage = 1, countOnPage = 1000 } }));
        var names = found.GetProperty("users").EnumerateArray().Select(u => u.GetProperty("userName").GetString()).ToList();
        Assert.Contains(anna, names);
        Assert.Contains(boris, names);

        await Json(client.PutAsJsonAsync($"api/v0/users/{annaId}/password",
            new { password = "N3wPassw0rd!", password_confirm = "N3wPassw0rd!", current_password = "Passw0rd!x", forceChangeOnLogin = false }));
        using (var scope = server.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<ApplicationUser>>();
            Assert.True(await users.CheckPasswordAsync((await users.FindByIdAsync(annaId))!, "N3wPassw0rd!"));
        }

        var xlsx = await client.GetByteArrayAsync("api/v0/users/export/xlsx");
        using var zip = new ZipArchive(new MemoryStream(xlsx));
        var strings = new StreamReader(zip.GetEntry("xl/sharedStrings.xml")!.Open()).ReadToEnd();
        Assert.Contains($">{anna}<", strings);
        Assert.Contains($">{boris}<", strings);
    }

    // A user is not created with an e-mail that another user has.
    [Fact]
    public async Task UserWithTakenEmailRefused()
    {
        if (await Admin() is not var (_, client)) return;
        var name = Unique("carol");
        await CreateUser(client, name);
        var basic = (await Json(client.GetAsync("api/v0/user-roles/user-roles"))).EnumerateArray().Single(r => r.GetProperty("code").GetString() == "Basic");
        var second = await client.PostAsJsonAsync("api/v0/users", new
        {
            userName = name + "x", displayName = "Carol", email = $"{name}@example.org", password = "Passw0rd!x", password_confirm = "Passw0rd!x",
            role = basic.GetProperty("id").GetString(), groups = Array.Empty<int>(),
        });
        Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
        Assert.Contains("already taken", await second.Content.ReadAsStringAsync());
    }

    // A role is created with its permissions (a built-in one is not renamed); a group is created and two users are put in it; the group export lists it.
    [Fact]
    public async Task RoleWithPermissionsAndGroupOfTwoUsers()
    {
        if (await Admin() is not var (_, client)) return;
        var roleName = Unique("Reviewers");
        var role = await Json(client.PostAsJsonAsync("api/v0/user-roles/user-role",
            new { name = roleName, description = "reads users", permissions = new[] { "permission.admin.users.view" } }));
        var read = await Json(client.GetAsync($"api/v0/user-roles/user-role?role_id={role.GetProperty("id").GetString()}"));
        Assert.Equal(roleName, read.GetProperty("name").GetString());
        Assert.Equal("permission.admin.users.view", read.GetProperty("permissions").EnumerateArray().Single().GetString());
        var admin = (await Json(client.GetAsync("api/v0/user-roles/user-roles"))).EnumerateArray().Single(r => r.GetProperty("code").GetString() == "Admin");
        var renamed = await client.PostAsJsonAsync("api/v0/user-roles/user-role", new { id = admin.GetProperty("id").GetString(), name = "Boss" });
        Assert.Equal(HttpStatusCode.Conflict, renamed.StatusCode);

        var groupName = Unique("Analysts");
        var group = (await Json(client.PostAsJsonAsync("api/v0/groups/create", new { name = groupName, description = "two users" }))).GetProperty("id").GetInt32();
        var members = new[] { await CreateUser(client, Unique("dora"), group), await CreateUser(client, Unique("egon"), group) };
        foreach (var id in members)
            Assert.Equal(group, (await Json(client.GetAsync($"api/v0/users/{id}"))).GetProperty("groups").EnumerateArray().Single().GetInt32());

        using var zip = new ZipArchive(new MemoryStream(await client.GetByteArrayAsync("api/v0/groups/export")));
        var sheet = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).ReadToEnd();
        Assert.Contains($">{groupName}<", sheet);
    }

    // The mail settings are saved and read back; the SMTP check against a port with nothing listening reports its
    // failure, against the test's SMTP server it passes; the system rules list the allowed file kinds.
    [Fact]
    public async Task SettingsSavedSmtpCheckedAndSystemRulesRead()
    {
        if (await Admin() is not var (_, client)) return;
        await SaveSettings(client, "mail", new { server = new { value = "127.0.0.1" }, port = new { value = "2599" } });
        var mail = (await Json(client.GetAsync("api/v0/settings/all?key=13"))).GetProperty("mail").GetProperty("settings");
        Assert.Equal(("127.0.0.1", "2599"), (mail.GetProperty("server").GetProperty("value").GetString(), mail.GetProperty("port").GetProperty("value").GetString()));

        var smtp = await Json(client.GetAsync("api/v0/settings/check-smtp?server=127.0.0.1&port=2599&useAnonymousAuth=true"));
        Assert.Equal("Connect to smtp error", smtp.GetProperty("message").GetString());
        // Against the test's SMTP server, set as the server's mail server, the check passes (no message).
        using (var mailServer = await TestMailServer.StartAsync())
            if (mailServer is not null)
            {
                await mailServer.UseAsync(client);
                smtp = await Json(client.GetAsync($"api/v0/settings/check-smtp?server=127.0.0.1&port={mailServer.Port}&useAnonymousAuth=true"));
                Assert.Equal(JsonValueKind.Null, smtp.GetProperty("message").ValueKind);
            }

        var rules = await Json(client.GetAsync("api/v0/settings/system-rules"));
        Assert.Contains(".pdf", rules.GetProperty("allowedFileExtensions").EnumerateArray().Select(e => e.GetString()));
    }

    // The SMTP check with TLS against the test's SMTP server, which offers no STARTTLS, fails instead of going on unencrypted.
    [Fact]
    public async Task SmtpCheckWithTlsFailsWithoutStartTls()
    {
        if (await Admin() is not var (_, client)) return;
        using var mailServer = await TestMailServer.StartAsync();
        if (mailServer is null) return;
        var smtp = await Json(client.GetAsync($"api/v0/settings/check-smtp?server=127.0.0.1&port={mailServer.Port}&useTls=true&useAnonymousAuth=true"));
        Assert.Equal("Connect to smtp error", smtp.GetProperty("message").GetString());
    }

    // The version, the login page's settings, the language cookie and an unconfigured feature flag (off).
    [Fact]
    public async Task AppInfoLanguageAndFeatureFlag()
    {
        if (await Admin() is not var (server, client)) return;
        var anonymous = Plain(server);
        Assert.Equal("enterprise", (await Json(anonymous.GetAsync("api/v0/version"))).GetProperty("productKey").GetString());
        var login = await Json(anonymous.GetAsync("api/v0/login-settings"));
        Assert.False(login.GetProperty("ad").GetProperty("useAdAuth").GetBoolean());
        Assert.Empty(login.GetProperty("openid").EnumerateArray());
        // A stored login page group's DisplaySlider is what the login page gets.
        using (var scope = server.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            db.Settings.Add(new WelveLia.Domain.Core.Settings.Entity.Setting { Key = 16, Value = """{"title":"Login page","settings":{"DisplaySlider":{"type":"bool","value":"true","title":"Display slider"}}}""" });
            await db.SaveChangesAsync();
        }
        Assert.True((await Json(anonymous.GetAsync("api/v0/login-settings"))).GetProperty("slider").GetProperty("enabled").GetBoolean());

        // The culture cookie is not essential: it is written once the visitor has consented to cookies.
        using var consented = new HttpRequestMessage(HttpMethod.Post, "api/v0/set-language?culture=en") { Headers = { { "Cookie", ".AspNet.Consent=yes" } } };
        var language = await anonymous.SendAsync(consented);
        Assert.Equal(".AspNetCore.Culture=c=en|uic=en", await language.Content.ReadAsStringAsync());
        Assert.StartsWith(".AspNetCore.Culture=c%3Den%7Cuic%3Den;", language.Headers.GetValues("Set-Cookie").Single());
        Assert.False((await Json(client.GetAsync("api/v0/feature-flags/ProcessMiningModule/check"))).GetBoolean());
    }

    // The start's recurring jobs are listed; a sign-in with refresh tokens schedules its expiry job, which is stopped.
    [Fact]
    public async Task BackgroundJobsListedAndOneStopped()
    {
        if (await Admin() is not var (server, client)) return;
        var recurring = await Json(client.GetAsync("api/v0/background-jobs/get-recurring-jobs-details"));
        Assert.Contains("CheckUserLicensesValidity - EnterpriseLicensesService", recurring.EnumerateArray().Select(j => j.GetProperty("fullName").GetString()));

        await EnableRefreshTokens(client);
        client = (await Admin())!.Value.Item2;
        const string expiry = "JwtSecurityTokenService - AddSecurityAuditWhenRefreshTokenExpires";
        var jobs = await Json(client.GetAsync("api/v0/background-jobs/get-jobs-details?queue=default"));
        var scheduled = jobs.EnumerateArray().First(j => j.GetProperty("fullName").GetString() == expiry && j.GetProperty("history")[0].GetProperty("state").GetInt32() == 2);
        var id = scheduled.GetProperty("id").GetString();
        await Json(client.PostAsJsonAsync("api/v0/background-jobs/stop-job", new { jobId = id }));
        jobs = await Json(client.GetAsync("api/v0/background-jobs/get-jobs-details?queue=default"));
        Assert.Equal(6, jobs.EnumerateArray().Single(j => j.GetProperty("id").GetString() == id).GetProperty("history")[0].GetProperty("state").GetInt32());
    }

    // The admin changes the avatar (served back) and display name; a user's personal access token is listed and
    // revoked; the admin's own session is listed and terminated, after which its token is refused.
    [Fact]
    public async Task ProfileTokensAndSessions()
    {
        if (await Admin() is not var (server, client)) return;
        var png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        var form = new MultipartFormDataContent { { new ByteArrayContent(png) { Headers = { ContentType = new("image/png") } }, "avatar", "me.png" } };
        var url = await (await client.PutAsync("api/v0/profile/avatar", form)).Content.ReadAsStringAsync();
        Assert.Equal(png, await client.GetByteArrayAsync(url));
        Assert.Equal(HttpStatusCode.NoContent, (await client.PutAsJsonAsync("api/v0/profile/display-name", new { displayName = "Chief Admin" })).StatusCode);
        Assert.Equal("Chief Admin", (await Json(client.GetAsync("api/v0/profile"))).GetProperty("displayName").GetString());

        var userId = Guid.Parse(await CreateUser(client, Unique("pat")));
        using (var scope = server.Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IPersonalAccessTokenManager>().CreateToken(userId, userId, DateTime.UtcNow.AddDays(7), default);
        Assert.Equal(userId.ToString(), (await Json(client.GetAsync($"api/v0/users/{userId}/personal-access-tokens"))).GetProperty("userId").GetString());
        await Json(client.DeleteAsync($"api/v0/users/{userId}/personal-access-tokens"));
        Assert.Equal(HttpStatusCode.NoContent, (await client.GetAsync($"api/v0/users/{userId}/personal-access-tokens")).StatusCode);

        // A session is kept for a sign-in from a client that names itself (User-Agent).
        var browser = Plain(server);
        browser.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (X11; Linux x86_64; rv:128.0) Gecko/20100101 Firefox/128.0");
        await Task.Delay(1000);
        var token = (await Json(SignIn(browser, "admin", "Admin1Default@"))).GetProperty("accessToken").GetString();
        browser.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var sessions = await Json(browser.GetAsync("api/v0/user-sessions/active?Pager.CurrentPage=1&Pager.CountOnPage=50"));
        var own = sessions.GetProperty("data").EnumerateArray().Single(s => s.GetProperty("webClient").GetString()!.StartsWith("Firefox"));
        Assert.Equal("admin", own.GetProperty("username").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await browser.DeleteAsync($"api/v0/user-sessions/{own.GetProperty("sessionId").GetString()}/terminate")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.GetAsync("api/v0/profile")).StatusCode);
    }

    // A user's session is found again by the session id and by the IP address that the list offers as filters.
    [Fact]
    public async Task SessionsFilteredBySessionIdAndIpAddress()
    {
        if (await Admin() is not var (server, admin)) return;
        var name = Unique("sess");
        await GiveLicence(server, await CreateUser(admin, name), PMLicenseTypes.LicensedForEdit, LicenseStatus.Valid, TimeSpan.FromDays(1));
        var client = Plain(server);
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0.0.0 Safari/537.36");
        client.DefaultRequestHeaders.Authorization = new("Bearer", (await Json(SignIn(client, name, "Passw0rd!x"))).GetProperty("accessToken").GetString());
        async Task<JsonElement> Sessions(string query) =>
            await Json(admin.GetAsync($"api/v0/user-sessions/active?SearchText={name}&{query}Pager.CurrentPage=1&Pager.CountOnPage=50"));
        var listed = await Sessions("");
        var own = listed.GetProperty("data").EnumerateArray().Single();
        var (sessionId, ip) = (own.GetProperty("sessionId").GetString()!, own.GetProperty("ipAddress").GetString()!);
        Assert.Equal([ip], listed.GetProperty("filters").GetProperty("ipAddress").EnumerateArray().Select(v => v.GetString()));
        Assert.Equal(sessionId, (await Sessions($"Filters[sessionId]={sessionId}&")).GetProperty("data").EnumerateArray().Single().GetProperty("sessionId").GetString());
        Assert.Equal(sessionId, (await Sessions($"Filters[ipAddress]={ip}&")).GetProperty("data").EnumerateArray().Single().GetProperty("sessionId").GetString());
        Assert.Equal(HttpStatusCode.NoContent, (await client.PostAsync("api/v0/auth/logout", null)).StatusCode);
    }

    // A file is uploaded, counted in the used capacity, and downloaded anonymously with its token, byte for byte.
    [Fact]
    public async Task ExternalFileUploadedAndDownloadedByToken()
    {
        if (await Admin() is not var (server, client)) return;
        var bytes = System.Text.Encoding.UTF8.GetBytes("quarterly figures " + Guid.NewGuid());
        var form = new MultipartFormDataContent { { new ByteArrayContent(bytes) { Headers = { ContentType = new("text/plain") } }, "file", "figures.txt" } };
        var fileId = (await Json(client.PostAsync("api/v0/external-storage/upload", form))).GetGuid();
        Assert.True((await Json(client.GetAsync("api/v0/external-storage/capacity"))).GetProperty("used").GetInt64() >= bytes.Length);
        var token = await client.GetStringAsync($"api/v0/external-storage/download-token/{fileId}");
        Assert.Equal(bytes, await Plain(server).GetByteArrayAsync($"api/v0/external-storage/download?token={Uri.EscapeDataString(token)}"));
    }

    // A map created by the test is found by a word of its title.
    [Fact]
    public async Task SearchFindsMapByTitle()
    {
        if (await Admin() is not var (_, client)) return;
        var title = Unique("Zebra onboarding ");
        var map = (await Json(client.PostAsJsonAsync("api/v0/maps", new { title, notation = "bpmn", level = 1 }))).GetProperty("mapId").GetString();
        var found = await Until(() => Json(client.PostAsJsonAsync("api/v0/Search/get-search-results", new { search = title.ToLowerInvariant() })),
            r => r.GetProperty("items").GetArrayLength() > 0);
        Assert.Equal(map, found.GetProperty("items").EnumerateArray().Single().GetProperty("id").GetString());
    }

    // The directory import tells the admins that it started and ended; the admin marks one notice read.
    [Fact]
    public async Task ImportNotificationListedAndRead()
    {
        if (await Admin() is not var (_, client)) return;
        await Json(client.PostAsync("api/v0/users/import-ad-users", null));
        bool Started(JsonElement n) => n.GetProperty("description").GetString()!.StartsWith("Ad import started") && !n.GetProperty("isRead").GetBoolean();
        var notices = await Until(() => Json(client.GetAsync("api/v0/get-notifications")), r => r.EnumerateArray().Any(Started));
        var started = notices.EnumerateArray().First(Started);
        var id = started.GetProperty("id").GetString();
        await Json(client.PostAsJsonAsync("api/v0/read-notifications", new { ids = new[] { id } }));
        Assert.True((await Json(client.GetAsync("api/v0/get-notifications"))).EnumerateArray().Single(n => n.GetProperty("id").GetString() == id).GetProperty("isRead").GetBoolean());
    }

    // A failed sign-in and a created group are security records; the group's request is an API-call record; the
    // technical data archive holds the settings and the log.
    [Fact]
    public async Task AuditRecordsAndTechnicalData()
    {
        if (await Admin() is not var (server, client)) return;
        var name = Unique("ghost");
        await SignIn(Plain(server), name, "wrong");
        var group = Unique("Audited");
        await Json(client.PostAsJsonAsync("api/v0/groups/create", new { name = group }));

        var security = await Json(client.GetAsync("api/v0/audits/get-security-records?SortColumn=timestamp&SortDirection=descend&Pager.CurrentPage=1&Pager.CountOnPage=50"));
        var records = security.GetProperty("data").EnumerateArray().ToList();
        Assert.Contains(records, r => r.GetProperty("action").GetString() == "Login" && r.GetProperty("resourceId").GetString() == $"Login by credential failure. Login: {name}");
        Assert.Contains(records, r => r.GetProperty("action").GetString() == "GroupCreated" && r.GetProperty("username").GetString() == "admin");

        var calls = await Json(client.PostAsJsonAsync("api/v0/audits/get-api-calls-records", new { searchText = "groups/create", pager = new { currentPage = 1, countOnPage = 1 } }));
        Assert.Contains(group, calls.GetProperty("auditRecords")[0].GetProperty("operationObjectParams").GetString());
        // Failed requests are API-call records too: with a JSON error's message, with a plain-text error, and with a handler's exception.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/v0/groups/999999")).StatusCode);
        var template = Guid.NewGuid().ToString();
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"api/v0/regulation-templates/{template}/export", new { })).StatusCode);
        var missing = Guid.NewGuid().ToString();
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync($"api/v0/regulation-templates/{missing}")).StatusCode);
        using (var auditScope = server.Services.CreateScope())
        {
            var apiCalls = auditScope.ServiceProvider.GetRequiredService<AuditDbContext>().ApiAuditRecords;
            Assert.False(string.IsNullOrEmpty(apiCalls.Single(r => r.OperationObject == "/api/v0/groups" && r.OperationObjectId == "999999").Message));
            Assert.Equal("Failed", apiCalls.Single(r => r.OperationObjectId == template).OperationResult);
            Assert.Contains(missing, apiCalls.Single(r => r.OperationObjectId == missing && r.OperationResult == "Failed").Message);
        }

        // The archive is locked with the installation's licence UID.
        var archive = await client.GetAsync("api/v0/audits/upload-technical-data");
        Assert.True(archive.IsSuccessStatusCode, await archive.Content.ReadAsStringAsync());
        using var scope = server.Services.CreateScope();
        var uid = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>().PSLicenseConfigs.Single().LicenseUID;
        using var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(new MemoryStream(await archive.Content.ReadAsByteArrayAsync())) { Password = uid };
        Assert.Contains("tokenlifetime", new StreamReader(zip.GetInputStream(zip.GetEntry("settings.json"))).ReadToEnd());
        Assert.Contains(zip.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>(), e => e.Name.StartsWith("logs/"));
    }

    // An uploaded licence file is refused (the stand-in verifies none); usages, details and the upload history show the
    // licences in force; allocating a PSL licence finds no free one that verifies; a user's licence is collected; an
    // allocation rule is created, read, switched off and deleted.
    [Fact]
    public async Task LicencesAndAllocationRules()
    {
        if (await Admin() is not var (server, client)) return;
        var file = new MultipartFormDataContent { { new ByteArrayContent("bm90IGEgbGljZW5jZQ=="u8.ToArray()), "file", "key.lic" } };
        var upload = await client.PostAsync("api/v0/licenses/license-upload", file);
        Assert.Equal(HttpStatusCode.BadRequest, upload.StatusCode);
        Assert.Equal("LicenseIsIncorrect", JsonDocument.Parse(await upload.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());

        var usages = (await Json(client.GetAsync("api/v0/licenses/license-usages"))).GetProperty("welveLiaLicenses").EnumerateArray();
        Assert.True(usages.Single(u => u.GetProperty("type").GetString() == "Professional").GetProperty("usedLicensesCount").GetInt32() >= 1);
        Assert.True((await Json(client.GetAsync("api/v0/licenses/ps-license-details"))).GetArrayLength() >= 2);
        Assert.Contains((await Json(client.GetAsync("api/v0/licenses/license-upload-history"))).EnumerateArray(), h => h.GetProperty("licenseType").GetString() == "Professional");

        var userId = await CreateUser(client, Unique("lic"));
        var allocation = await client.PostAsJsonAsync("api/v0/licenses/license-allocation", new { licenseType = "PSL", users = new[] { userId } });
        Assert.Contains("LicNotFound", await allocation.Content.ReadAsStringAsync());
        await GiveLicence(server, userId, PMLicenseTypes.PSL, LicenseStatus.Valid, TimeSpan.FromDays(1));
        await Json(client.PostAsJsonAsync("api/v0/licenses/license-collector", new[] { userId }));
        using (var scope = server.Services.CreateScope())
            Assert.False(scope.ServiceProvider.GetRequiredService<PSDatabaseContext>().UserLicenseRelationships.Any(r => r.UserId == userId));

        var rule = new { name = Unique("Pro for one"), enable = true, userFilters = new[] { new { type = 1, @operator = "Equals", equal = new[] { userId } } }, licenseTypes = "StandardPro" };
        var ruleId = (await Json(client.PostAsJsonAsync("api/v0/license-allocation-rules", rule))).GetString();
        Assert.Equal(rule.name, (await Json(client.GetAsync($"api/v0/license-allocation-rules/{ruleId}"))).GetProperty("name").GetString());
        await Json(client.PatchAsJsonAsync($"api/v0/license-allocation-rules/{ruleId}/status", new { enable = false }));
        Assert.False((await Json(client.GetAsync("api/v0/license-allocation-rules"))).EnumerateArray().Single(r => r.GetProperty("id").GetString() == ruleId).GetProperty("enable").GetBoolean());
        await Json(client.DeleteAsync($"api/v0/license-allocation-rules/{ruleId}"));
        Assert.DoesNotContain((await Json(client.GetAsync("api/v0/license-allocation-rules"))).EnumerateArray(), r => r.GetProperty("id").GetString() == ruleId);
    }

    // Two UI events are tracked and the UI settings saved; the UX analysis download lists the events.
    [Fact]
    public async Task UxEventsTrackedAndAnalysisDownloaded()
    {
        if (await Admin() is not var (server, client)) return;
        var (opened, saved) = (Unique("open-map-"), Unique("save-map-"));
        await Json(client.PostAsJsonAsync("api/v0/ui-tracking/track", new[] { opened, saved }));
        await Json(client.PostAsJsonAsync("api/v0/ui-tracking/ui-settings", new { theme = "dark", language = "en", showGrid = true }));
        var me = (await Json(client.GetAsync("api/v0/profile"))).GetProperty("id").GetString();
        using (var scope = server.Services.CreateScope())
            Assert.Equal("dark", scope.ServiceProvider.GetRequiredService<TelemetryDbContext>().UserUiSettings.Single(u => u.UserId == me).Theme);

        // The events are stored by a background worker.
        string actions = "";
        for (var i = 0; i < 50 && !actions.Contains(saved); i++, actions = await UserActions())
            await Task.Delay(200);
        Assert.Contains($";{opened};1;", actions);

        async Task<string> UserActions()
        {
            using var zip = new ZipArchive(new MemoryStream(await client.GetByteArrayAsync("api/v0/ui-tracking/get-analysis")));
            return new StreamReader(zip.GetEntry("user_actions.csv")!.Open()).ReadToEnd();
        }
    }
    // A licence row for the user, as an allocation past the licence check would leave it.
    internal static async Task GiveLicence(ServerFixture server, string userId, PMLicenseTypes type, LicenseStatus status, TimeSpan lasts)
    {
        using var scope = server.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
        db.Add(new WelveLia.Domain.Core.Licensing.Entity.UserLicense { Name = type.ToString(), LicenseType = type, LicenseStatus = status, EndDate = DateTime.UtcNow + lasts, UserLicenseRelationships = [new() { UserId = userId }] });
        await db.SaveChangesAsync();
    }

    // On a start of its own: with access rules off (as seeded) a Basic user reads a map and adds no node; with them on,
    // a rule lets one of two users read the map, add a node, find the map in the tree and edit a catalog (the rule list
    // counts both as readable and editable), the other is refused both (each user's own check of the map says so); the catalog's access audit lists that user with the rule,
    // the user's own audit the catalog; the map shared with the other for reading is read and not edited, and a second
    // share row of his for it, for editing, makes him its editor in his and the map's access audit.
    [Fact]
    public async Task AccessRuleAndShareReachMapAndCatalog()
    {
        if (await ServerFixture.Shared is not { } shared) return;
        await shared.AgainAsync(async server =>
        {
            var client = await server.AdminClientAsync(PMLicenseTypes.Pro, PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit);
            var (ids, users) = (new List<string>(), new List<HttpClient>());
            var names = new[] { Unique("anna"), Unique("boris") };
            foreach (var name in names)
            {
                ids.Add(await CreateUser(client, name));
                foreach (var type in new[] { PMLicenseTypes.Pro, PMLicenseTypes.Professional, PMLicenseTypes.LicensedForEdit })
                    await GiveLicence(server, ids[^1], type, LicenseStatus.Valid, TimeSpan.FromDays(1));
                // the access audit counts core licences
                await GiveLicence(server, ids[^1], PMLicenseTypes.CoreLicense, LicenseStatus.Active, TimeSpan.FromHours(12));
                users.Add(Plain(server));
                users[^1].DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (X11; Linux x86_64; rv:128.0) Gecko/20100101 Firefox/128.0");
                users[^1].DefaultRequestHeaders.Authorization = new("Bearer", (await Json(SignIn(users[^1], name, "Passw0rd!x"))).GetProperty("accessToken").GetString());
            }
            var (anna, boris) = (users[0], users[1]);
            var title = Unique("Purchasing ");
            var created = await Json(client.PostAsJsonAsync("api/v0/maps", new { title, notation = "bpmn", level = 1 }));
            var (map, branch) = (created.GetProperty("mapId").GetString(), created.GetProperty("branchId").GetString());
            bool Listed(JsonElement tree) => tree.EnumerateArray().Any(n => n.GetProperty("mapId").GetString() == map);
            await Until(() => Json(client.GetAsync("api/v0/Tree/hierarchical")), Listed);
            // A user's answer for the map's canvas, once the projection worker has written it (not found before).
            async Task<HttpResponseMessage> Canvas(HttpClient user)
            {
                var response = await user.GetAsync($"api/v0/query/maps/{map}/branches/{branch}/canvas");
                for (var i = 0; i < 50 && response.StatusCode == HttpStatusCode.NotFound; i++, await Task.Delay(200))
                    response = await user.GetAsync($"api/v0/query/maps/{map}/branches/{branch}/canvas");
                return response;
            }
            Task<HttpResponseMessage> Track(HttpClient user, string label) => user.PostAsJsonAsync($"api/v0/maps/{map}/branches/{branch}/track",
                new[] { JobsMapsTests.Node(Guid.NewGuid(), label, 0) });

            Assert.Equal(title, (await Json(Canvas(anna))).GetProperty("title").GetString());
            Assert.Equal(HttpStatusCode.Forbidden, (await Track(anna, "Not yet")).StatusCode);

            var catalog = Guid.NewGuid();
            await Json(client.PostAsJsonAsync("api/v0/catalogs/create-catalog-with-relation", new
            {
                id = catalog, name = Unique("Suppliers"), tagIds = Array.Empty<int>(),
                fields = new object[] { new { alias = "Code", dataType = "text", isPrimaryKey = true, isRequired = true, isMain = true, displayOrder = 0 } },
            }));
            await SaveSettings(client, "securityrules", new Dictionary<string, object> { ["Enabled"] = new { value = "true" } });
            var ruleName = Unique("Anna edits purchasing");
            await Json(client.PostAsJsonAsync("api/v0/access-rules", new
            {
                enable = true, name = ruleName, permissionKeys = Array.Empty<string>(),
                userFilters = new[] { new { type = 1, @operator = "Equals", equal = new[] { ids[0] } } },
                resources = new[] { new { type = "Map", role = "Editor", resourceId = map }, new { type = "Catalogs", role = "Editor", resourceId = catalog.ToString() } },
            }));
            // the rule list counts both resources as readable and as editable
            var statistics = (await Json(client.GetAsync("api/v0/access-rules"))).EnumerateArray().Single(r => r.GetProperty("name").GetString() == ruleName).GetProperty("resourceStatistics");
            int Total(string list) => statistics.GetProperty(list).EnumerateArray().Sum(s => s.GetProperty("totalCount").GetInt32());
            Assert.Equal((2, 2), (Total("allowToRead"), Total("allowToUpdate")));
            var allowed = new List<bool>();
            foreach (var user in users)
                allowed.Add((await Json(user.PostAsJsonAsync("api/v0/access-rules/resources/check-access", new { type = "Map", id = map, minRole = "Editor" }))).GetBoolean());
            Assert.Equal([true, false], allowed);

            Assert.True((await Json(Track(anna, "Check offer"))).GetProperty("isAllCommandsSucceeded").GetBoolean());
            var nodes = await Until(() => Json(Canvas(anna)), c => c.GetProperty("nodes").GetArrayLength() == 1);
            Assert.Equal("Check offer", nodes.GetProperty("nodes")[0].GetProperty("data").GetProperty("label").GetString());
            Assert.True(Listed(await Json(anna.GetAsync("api/v0/Tree/hierarchical"))));
            await Json(anna.PostAsJsonAsync("api/v0/catalogs/add-rows?dataSetType=Catalog", new { dataSetId = catalog, rowsData = new[] { new Dictionary<string, object> { ["Code"] = "S-1" } } }));
            var data = await Json(anna.GetAsync($"api/v0/catalogs/{catalog}/get-data?dataSetType=Catalog&pageSize=50"));
            Assert.Equal((true, "S-1"), (data.GetProperty("isAllowToEdit").GetBoolean(), data.GetProperty("data")[0].EnumerateObject().Single(p => p.Name.EndsWith(".Code")).Value.GetString()));
            Task<HttpResponseMessage> Rename(HttpClient user) => user.PutAsJsonAsync("api/v0/catalogs/update-catalog?dataSetType=Catalog", new { dataSetId = catalog, name = Unique("Vendors") });
            await Json(Rename(anna));

            Assert.Equal((HttpStatusCode.Forbidden, HttpStatusCode.Forbidden), ((await Canvas(boris)).StatusCode, (await Track(boris, "Mine")).StatusCode));
            // the map's events: anna, who reads it, subscribes to them; boris is refused
            async Task Subscribe(HttpClient user)
            {
                await using var hub = JobsMapsTests.Hub(user);
                await hub.StartAsync();
                await hub.InvokeAsync("AddMapByIdEventsSubscriber", map);
            }
            await Subscribe(anna);
            await Assert.ThrowsAsync<Microsoft.AspNetCore.SignalR.HubException>(() => Subscribe(boris));
            Assert.False((await Json(boris.GetAsync($"api/v0/catalogs/{catalog}/get-data?dataSetType=Catalog&pageSize=50"))).GetProperty("isAllowToEdit").GetBoolean());
            Assert.Equal(HttpStatusCode.Forbidden, (await Rename(boris)).StatusCode);

            var audit = (await Json(client.GetAsync($"api/v0/access-audit/resource?resourceId={catalog}&resourceType=Catalogs"))).EnumerateArray().Single();
            Assert.Equal((names[0], "Editor"), (audit.GetProperty("userName").GetString(), audit.GetProperty("role").GetString()));
            Assert.Equal(ruleName, audit.GetProperty("accessRules").EnumerateArray().Single().GetProperty("title").GetString());
            // Anna's own access audit lists the catalog with the rule's role; an unknown user is not found.
            var resources = (await Json(client.GetAsync($"api/v0/access-audit/user/{ids[0]}"))).GetProperty("allowedResources").EnumerateArray();
            Assert.Equal("Editor", resources.Single(r => r.GetProperty("resourceId").GetString() == catalog.ToString()).GetProperty("role").GetString());
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/v0/access-audit/user/{Guid.NewGuid()}")).StatusCode);
            await Json(client.PostAsJsonAsync($"api/v0/share/map/{map}", new { role = "Reader", userIds = new[] { ids[1] } }));
            Assert.Equal(1, (await Json(Canvas(boris))).GetProperty("nodes").GetArrayLength());
            Assert.Equal(HttpStatusCode.Forbidden, (await Track(boris, "Mine")).StatusCode);
            // a second share row of his for the map, with another role (the table holds one per role): he has both roles
            using (var scope = server.Services.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
                db.Add(new WelveLia.Domain.ProcessModeling.Entities.Share.MapShare { MapId = Guid.Parse(map!), SharedBy = ids[0], SharedTo = ids[1], Role = WelveLia.Shared.Enums.AccessRole.Editor });
                await db.SaveChangesAsync();
            }
            var borisResources = (await Json(client.GetAsync($"api/v0/access-audit/user/{ids[1]}"))).GetProperty("allowedResources").EnumerateArray();
            Assert.Equal("Editor", borisResources.Single(r => r.GetProperty("resourceId").GetString() == map).GetProperty("role").GetString());
            var mapAudit = (await Json(client.GetAsync($"api/v0/access-audit/resource?resourceId={map}&resourceType=Map"))).EnumerateArray();
            Assert.Equal("Editor", mapAudit.Single(u => u.GetProperty("userName").GetString() == names[1]).GetProperty("role").GetString());

            // a rule lets the other read the logs: Anna's session is listed to him, and not ended by him
            await Json(client.PostAsJsonAsync("api/v0/access-rules", new { enable = true, name = Unique("Boris reads logs"), permissionKeys = new[] { "permission.admin.logs.module.view" },
                userFilters = new[] { new { type = 1, @operator = "Equals", equal = new[] { ids[1] } } }, resources = Array.Empty<object>() }));
            var session = Assert.Single((await Json(boris.GetAsync($"api/v0/user-sessions/active?SearchText={names[0]}&Pager.CurrentPage=1&Pager.CountOnPage=50"))).GetProperty("data").EnumerateArray());
            Assert.Equal(HttpStatusCode.Forbidden, (await boris.DeleteAsync($"api/v0/user-sessions/{session.GetProperty("sessionId").GetString()}/terminate")).StatusCode);
            await Json(anna.GetAsync("api/v0/profile"));
        }, own: true);
    }
    // An LDAP connector request for the test's directory.
    static object LdapConnector(int port, string password, string query, bool isEnabled = true, int id = 0) => new
    {
        id, name = "Test directory", description = "slapd", isEnabled, type = "Ldap",
        settings = new
        {
            server = "127.0.0.1", port, isActiveDirectory = false, useLazyLoad = false, user = "cn=admin,dc=welvelia,dc=test", password,
            domain = "welvelia.test", isSsl = false, isTls = false, protocolVersion = 3, bindType = 10, searchBase = "dc=welvelia,dc=test",
            query, timeout = 10,
        },
        entryAttributes = new Dictionary<string, string> { ["Account name"] = "uid", ["ObjectSID"] = "uid", ["Display name"] = "cn", ["Email"] = "mail", ["User Object Class"] = "inetOrgPerson" },
    };

    // An LDAP connector against the test's directory: a wrong password is refused by the check and leaves no connection
    // to the directory open, the right one passes; the connector is saved, read back, listed without a search
    // text and with one that holds a parenthesis (taken as plain text), and deleted; the LDAP entry attributes are listed.
    [Fact]
    public async Task LdapConnectorCheckedSavedAndRead()
    {
        if (await Admin() is not var (_, client) || await directory.Port.Value is not { } port) return;
        object Connector(string password) => LdapConnector(port, password, "(uid=irina)");
        // This machine's established TCP connections to the directory.
        int OpenConnections() => File.ReadLines("/proc/net/tcp").Skip(1).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Count(f => f[2].EndsWith($":{port:X4}") && f[3] == "01");

        var open = OpenConnections();
        var wrong = await client.PostAsJsonAsync("api/v0/settings/user-connector/check-connection", Connector("not-secret"));
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Contains("49", await wrong.Content.ReadAsStringAsync());
        Assert.Equal(open, OpenConnections());
        var check = await Json(client.PostAsJsonAsync("api/v0/settings/user-connector/check-connection", Connector("secret")));
        Assert.Equal("User connector connection check success", check.GetProperty("message").GetString());

        var id = (await Json(client.PostAsJsonAsync("api/v0/settings/user-connector", Connector("secret")))).GetProperty("data").GetProperty("id").GetInt32();
        try
        {
            var read = await Json(client.GetAsync($"api/v0/settings/user-connector/{id}?type=Ldap"));
            Assert.Equal(("Test directory", port), (read.GetProperty("name").GetString(), read.GetProperty("settings").GetProperty("port").GetInt32()));
            Assert.Equal("uid", read.GetProperty("settings").GetProperty("entryAttributes").GetProperty("Account name").GetString());
            var listed = await Json(client.PostAsJsonAsync("api/v0/settings/user-connector/list", new { type = "Ldap", pager = new { currentPage = 1, countOnPage = 50 } }));
            Assert.Contains(listed.GetProperty("userConnectors").EnumerateArray(), c => c.GetProperty("id").GetInt32() == id);
            var searched = await Json(client.PostAsJsonAsync("api/v0/settings/user-connector/list", new { type = "Ldap", searchText = "directory (", pager = new { currentPage = 1, countOnPage = 50 } }));
            Assert.Empty(searched.GetProperty("userConnectors").EnumerateArray());
        }
        finally
        {
            await Json(client.DeleteAsync($"api/v0/settings/user-connector/{id}"));
        }
        var attributes = await Json(client.GetAsync("api/v0/settings/user-connector/entry-attributes?connectorType=Ldap"));
        Assert.Contains(attributes.GetProperty("data").EnumerateArray(), a => a.GetProperty("label").GetString() == "Account name");
    }
    // Directory import: a connector is saved while the directory holds one person; a second person is added; the
    // import makes users of both; the connector's deletion takes them with it.
    [Fact]
    public async Task UsersImportedFromLdap()
    {
        if (await Admin() is not var (_, client) || await directory.Port.Value is not { } port) return;
        var id = (await Json(client.PostAsJsonAsync("api/v0/settings/user-connector", LdapConnector(port, "secret", "(objectClass=inetOrgPerson)")))).GetProperty("data").GetProperty("id").GetInt32();
        using (var ldap = new System.DirectoryServices.Protocols.LdapConnection(new System.DirectoryServices.Protocols.LdapDirectoryIdentifier("127.0.0.1", port)))
        {
            ldap.AuthType = System.DirectoryServices.Protocols.AuthType.Basic;
            ldap.SessionOptions.ProtocolVersion = 3;
            ldap.Bind(new NetworkCredential("cn=admin,dc=welvelia,dc=test", "secret"));
            ldap.SendRequest(new System.DirectoryServices.Protocols.AddRequest("uid=oleg,dc=welvelia,dc=test",
                new("objectClass", "inetOrgPerson"), new("uid", "oleg"), new("cn", "Oleg Ldap"), new("sn", "Ldap"), new("mail", "oleg@welvelia.test")));
        }
        await Json(client.PostAsync("api/v0/users/import-ad-users", null));
        var found = await Until(() => Json(client.PostAsJsonAsync("api/v0/users/search", new { searchText = "@welvelia.test", pager = new { currentPage = 1, countOnPage = 10 } })),
            r => r.GetProperty("users").GetArrayLength() == 2);
        Assert.Equal(["irina", "oleg"], found.GetProperty("users").EnumerateArray().Select(u => u.GetProperty("userName").GetString()).Order());
        // Deleted (an enabled connector takes part in every sign-in): the users that only it imported go with it.
        await Json(client.DeleteAsync($"api/v0/settings/user-connector/{id}"));
        Assert.Equal(0, (await Json(client.PostAsJsonAsync("api/v0/users/search", new { searchText = "@welvelia.test", pager = new { currentPage = 1, countOnPage = 10 } }))).GetProperty("users").GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"api/v0/settings/user-connector/{id}?type=Ldap")).StatusCode);
    }
}
