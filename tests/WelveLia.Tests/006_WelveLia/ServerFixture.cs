using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Hangfire;
using Hangfire.AspNetCore;
using Mapster;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using QLicenseCore;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Persistence.Context;
using Xunit;

namespace WelveLia.Tests.Server;

/// <summary>
/// The server's own Program, started as `dotnet run` starts it (Kestrel on 127.0.0.1, its appsettings.json) on fresh
/// databases named from WELVELIA_TEST_PG: one start that the server's job tests share.
/// </summary>
public sealed class ServerFixture : WebApplicationFactory<Program>
{
    static readonly Lazy<Task<ServerFixture?>> shared = new(() => StartAsync());

    /// <summary>The started server, or null when WELVELIA_TEST_PG is not set.</summary>
    public static Task<ServerFixture?> Shared => shared.Value;

    public string Database { get; }

    readonly int port;

    ServerFixture(string database)
    {
        Database = database;
        using (var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0)) { free.Start(); port = ((IPEndPoint)free.LocalEndpoint).Port; }
        UseKestrel(o => o.Listen(IPAddress.Loopback, port));
    }

    // The map export's browser opens this server's pages (Chromium:BaseUrl).
    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseEnvironment("Production")
        .ConfigureAppConfiguration(c => c.AddInMemoryCollection([new("Chromium:BaseUrl", $"http://127.0.0.1:{port}")]));

    /// <summary>Starts the server on the named databases (new ones when none is named) and waits for its start.</summary>
    public static async Task<ServerFixture?> StartAsync(string? database = null)
    {
        var cs = Environment.GetEnvironmentVariable("WELVELIA_TEST_PG");
        if (cs is null) return null;
        database ??= "srv_" + Guid.NewGuid().ToString("N")[..12];
        PointAt(cs, database);
        var server = new ServerFixture(database);
        await Task.Run(server.StartServer);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.DropDatabases(cs);
        return server;
    }

    // The server reads its settings file, then the environment: these point it at the test's databases.
    static void PointAt(string cs, string database)
    {
        string Db(string suffix) => new NpgsqlConnectionStringBuilder(cs) { Database = database + suffix }.ConnectionString;
        Environment.SetEnvironmentVariable("DatabaseSettings__ConnectionString", Db(""));
        Environment.SetEnvironmentVariable("DatabaseSettings__ProtectionKeysConnectionString", Db(""));
        Environment.SetEnvironmentVariable("HangfireSettings__Storage__ConnectionString", Db("_hangfire"));
        Environment.SetEnvironmentVariable("Ai__Memory__Postgres__ConnectionString", Db("_ai"));
    }

    /// <summary>A successful answer's JSON (default when it is empty); a failed one fails the test with its status, address and body.</summary>
    public static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement;
    }

    public static async Task<JsonElement> Json(Task<HttpResponseMessage> request) => await Json(await request);

    /// <summary>Reads until the server's background work shows the result (at most 50 times, 200 ms apart).</summary>
    public static async Task<JsonElement> Until(Func<Task<JsonElement>> read, Func<JsonElement, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var result = await read();
            if (done(result) || i == 50) return result;
            await Task.Delay(200);
        }
    }

    public static string Unique(string name) => name + Guid.NewGuid().ToString("N")[..6];

    /// <summary>
    /// A second start on this server's databases (with own, on new databases of its own, which no other test sees), used and
    /// then stopped. What the start sets for the whole process is set back: the environment points at this server's
    /// databases, Mapster's global settings take the second start's mapping scan as a new process's would (a pair mapped
    /// once refuses a new two-way rule), and Hangfire's log provider and storage return to this server's.
    /// </summary>
    public async Task AgainAsync(Func<ServerFixture, Task> use, bool own = false)
    {
        TypeAdapterConfig.GlobalSettings.RuleMap.Clear();
        await using (var again = await StartAsync(own ? null : Database))
        {
            PointAt(Environment.GetEnvironmentVariable("WELVELIA_TEST_PG")!, Database);
            await use(again!);
        }
        GlobalConfiguration.Configuration.UseLogProvider(new AspNetCoreLogProvider(Services.GetRequiredService<ILoggerFactory>()))
            .UseStorage(Services.GetRequiredService<JobStorage>());
    }

    void DropDatabases(string cs)
    {
        Dispose();
        NpgsqlConnection.ClearAllPools();
        using var c = new NpgsqlConnection(cs);
        c.Open();
        foreach (var suffix in new[] { "", "_hangfire", "_ai" })
            new NpgsqlCommand($"DROP DATABASE IF EXISTS {Database}{suffix} WITH (FORCE)", c).ExecuteNonQuery();
    }

    /// <summary>
    /// A client signed in at api/v0/auth/token as the seeded admin. Tests begin behind the licence check: the admin is
    /// first given a licence row of each type asked for (Pro when none is named), as an allocation would leave it.
    /// </summary>
    public async Task<HttpClient> AdminClientAsync(params PMLicenseTypes[] licences)
    {
        using (var scope = Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PSDatabaseContext>();
            var admin = await db.Users.SingleAsync(u => u.UserName == "admin");
            foreach (var licence in licences.Length == 0 ? [PMLicenseTypes.Pro] : licences)
            if (!await db.UserLicenseRelationships.AnyAsync(r => r.UserId == admin.Id && r.UserLicense.LicenseType == licence))
            {
                db.Add(new UserLicense { Name = licence.ToString(), LicenseType = licence, LicenseStatus = LicenseStatus.Valid, LicenseUID = Guid.NewGuid().ToString(), EndDate = DateTime.UtcNow.AddDays(1), UserLicenseRelationships = [new() { UserId = admin.Id }] });
                await db.SaveChangesAsync();
            }
        }
        var client = CreateClient();
        var login = await client.PostAsJsonAsync("api/v0/auth/token", new { userName = "admin", password = "Admin1Default@" });
        var body = await login.Content.ReadAsStringAsync();
        Assert.True(login.IsSuccessStatusCode, body);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", JsonDocument.Parse(body).RootElement.GetProperty("accessToken").GetString());
        return client;
    }

    /// <summary>A new user of the built-in Basic role, created by the admin and given a licence row of each type asked for, signed in; its id.</summary>
    public async Task<(HttpClient client, string id)> UserClientAsync(HttpClient admin, params PMLicenseTypes[] licences)
    {
        var name = Unique("user");
        var id = await JobsUsersTests.CreateUser(admin, name);
        foreach (var licence in licences)
            await JobsUsersTests.GiveLicence(this, id, licence, LicenseStatus.Valid, TimeSpan.FromDays(1));
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", (await Json(JobsUsersTests.SignIn(client, name, "Passw0rd!x"))).GetProperty("accessToken").GetString());
        return (client, id);
    }

    /// <summary>
    /// A self-signed certificate for 127.0.0.1 and localhost, written into the folder as cert.pem and key.pem (as Kestrel's
    /// and Node's HTTPS settings read them).
    /// </summary>
    public static X509Certificate2 SelfSignedPem(string dir)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
        File.WriteAllText(Path.Combine(dir, "cert.pem"), made.ExportCertificatePem());
        File.WriteAllText(Path.Combine(dir, "key.pem"), key.ExportPkcs8PrivateKeyPem());
        return X509CertificateLoader.LoadCertificate(made.RawData);
    }
}
