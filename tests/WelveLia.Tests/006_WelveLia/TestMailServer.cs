using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using MimeKit;
using static WelveLia.Tests.Server.ServerFixture;

namespace WelveLia.Tests.Server;

/// <summary>
/// Debian's aiosmtpd (python3-aiosmtpd, installed by .ci/run) on a free port of 127.0.0.1, keeping the mails it receives in
/// a Maildir; stopped when disposed. Null when the package is not installed.
/// </summary>
public sealed class TestMailServer : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("smtp").FullName;
    readonly Process python;

    public int Port { get; }

    TestMailServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        python = Process.Start("/usr/bin/python3", ["-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{Port}", "-c", "aiosmtpd.handlers.Mailbox", Path.Combine(dir, "mail")]);
    }

    public static async Task<TestMailServer?> StartAsync()
    {
        if (!File.Exists("/usr/lib/python3/dist-packages/aiosmtpd/__main__.py")) return null;
        var server = new TestMailServer();
        for (var i = 0; ; i++)
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, server.Port);
                return server;
            }
            catch (SocketException) when (i < 50) { await Task.Delay(200); }
    }

    /// <summary>The server's mail settings pointed at this one, as an admin saves them (no TLS, anonymous).</summary>
    public Task<JsonElement> UseAsync(HttpClient admin) =>
        Json(admin.PostAsJsonAsync("api/v0/settings/save", new Dictionary<string, object>
        {
            ["mail"] = new
            {
                settings = new Dictionary<string, object>
                {
                    ["Enabled"] = new { value = "true" }, ["server"] = new { value = "127.0.0.1" }, ["port"] = new { value = Port.ToString() },
                    ["from"] = new { value = "welvelia@example.org" }, ["fromName"] = new { value = "WelveLia" }, ["useAnonymousAuth"] = new { value = "true" },
                },
            },
        }));

    /// <summary>The mails received so far.</summary>
    public List<MimeMessage> Mails =>
        Directory.Exists(Path.Combine(dir, "mail", "new")) ? Directory.GetFiles(Path.Combine(dir, "mail", "new")).Select(f => MimeMessage.Load(f)).ToList() : [];

    public void Dispose()
    {
        python.Kill();
        python.WaitForExit();
        Directory.Delete(dir, true);
    }
}
