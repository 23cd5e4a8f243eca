/*
 * Talks to browser-side named pipes on the local machine: it probes a base pipe name and its
 * numbered variants, then sends one serialized function per connection and parses the single JSON
 * reply. SendWithResponseToAll finds live pipes with GetAvailablePipeList, clones the function for
 * each one and sends to all of them in parallel. SendWithResponse opens a new client for each call
 * and uses a line-based exchange on Windows or a JSON-RPC exchange elsewhere. A failed exchange is
 * retried once on a new connection.
 */
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using TaskRecorder.Core.Models;

namespace TaskRecorder.Core.Services.Chromium;

internal static class ChromiumMessagingClient
{
    internal const string CompleteMessage = "complete";
    internal const int DefaultTimeout = 15000;

    /// <summary>
    /// A successful connect within DefaultTimeout/15 = 1000 ms counts as alive, and the using
    /// closes the connection at once. Timeout and I/O errors give false; other exceptions
    /// propagate.
    /// </summary>
    private static bool Ping(string pipeName)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            client.Connect(DefaultTimeout/15);
            return client.IsConnected;
        }
        catch (Exception ex) when (ex is TimeoutException || ex is IOException)
        {
            return false;
        }
    }

    public static bool IsAvailable(string pipeName)
    {
        return Ping(pipeName);
    }

    internal static List<string> GetAvailablePipeList(string defaultPipeName)
    {
        var allDefaultPipeName = new List<string>();

        // There are ten candidates: the base name, then the base name with _2 through _10
        // appended, e.g. "host", "host_2" … "host_10".
        for (int i = 1; i <= 10; i++)
        {
            allDefaultPipeName.Add(defaultPipeName + (i > 1 ? $"_{i}" : ""));
        }

        var activePipes = new ConcurrentBag<string>();

        // The probes run in parallel, so the list has no fixed order; any exception from a probe
        // just drops that name.
        Parallel.ForEach(allDefaultPipeName, pipename =>
        {
            try 
            { 
                if (Ping(pipename)) 
                    activePipes.Add(pipename); 
            } 
            catch { }
        }); return [.. activePipes];
    }

    /// <summary>
    /// Repeats a broadcast ping until some pipe answers and returns that pipe's name; with several
    /// answers the chosen one is not defined. Returns null after cancellation.
    /// </summary>
    public static string WaitFirstConnection(string defaultPipeName, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var responses = SendWithResponseToAll(new PingFunction(defaultPipeName, 0, DefaultTimeout / 15));

            if (responses.Any())
            {
                return responses.First().Key;
            }
        }
        return null;
    }

    /// <summary>
    /// Polls every DefaultTimeout/30 = 500 ms and returns silently on cancellation, so the caller
    /// cannot tell whether the pipe came up.
    /// </summary>
    public static void WaitForConnection(string pipeName, CancellationToken ct)
    {
        while (!IsAvailable(pipeName))
        {
            if (ct.IsCancellationRequested) return;
            Task.Delay(DefaultTimeout/30).Wait();
        }
    }

    public static Dictionary<string, JObject> SendWithResponseToAll(AbstractFunction function)
    {
        // function.PipeName serves only as the base name for discovery; each live pipe gets its
        // own Clone of the function.
        var allPipeNames = GetAvailablePipeList(function.PipeName);

        if (!allPipeNames.Any())
        {
            return new Dictionary<string, JObject>();
        }

        var results = new ConcurrentDictionary<string, JObject>();
        Parallel.ForEach(allPipeNames, pipename =>
        {
            var pipeFunction = function.Clone(pipename);

            try
            {
                // A pipe that still fails after the retry inside SendWithResponse is left out of
                // the result instead of failing the whole broadcast.
                results[pipename] = SendWithResponse(pipeFunction);
            }
            catch
            {
                
            }
        });
        return new Dictionary<string, JObject>(results);
    }

    public static JObject SendWithResponse(AbstractFunction function)
    {
        return SendWithResponse(function, true);
    }

    private static JObject SendWithResponse(AbstractFunction function, bool canRetry)
    {
        ArgumentNullException.ThrowIfNull(function, "Функция для отправки на Pipe пустая!");
        
        if (string.IsNullOrWhiteSpace(function.PipeName))
            throw new Exception("Пустой PipeName");

        var searchPipesName = function.PipeName;

        using var pipeClient = new NamedPipeClientStream(".", searchPipesName, PipeDirection.InOut);
        
        if(!pipeClient.IsConnected)
        {
            // A TimeoutMs of zero or less waits for the server without limit; connect failures sit
            // outside the try and are not retried.
            if (function.TimeoutMs > 0)
            {
                pipeClient.Connect(function.TimeoutMs);
            } else
            {
                pipeClient.Connect();
            }
        }
        try
        {
            return (OperatingSystem.IsWindows() ? ExchangeMessageWindows(pipeClient, function) : ExchangeMessageLinuxAsync(pipeClient, function)).GetAwaiter().GetResult();
        }
        catch (Exception ex) when (canRetry)    // Если мы не обработали недостижимость и прочее, то может быть ошибка нотиса в пайпе или прочее. надо переотправить
        {
            pipeClient.Dispose();
            // Passing canRetry false makes the second attempt final, so a second failure reaches
            // the caller.
            return SendWithResponse(function, false);
        }
    }

    private static Task<JObject> ExchangeMessageWindows(NamedPipeClientStream pipeClient, AbstractFunction function)
    {
        // Disposing the reader and writer also closes the pipe stream they wrap.
        using var sr = new StreamReader(pipeClient);
        using var sw = new StreamWriter(pipeClient) { AutoFlush = true };
        sw.WriteLine(function.ToJsonString());
        if(RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            pipeClient.WaitForPipeDrain();
        JObject readObject;
        if (function.TimeoutMs > 0)
        {
            var read = sr.ReadLineAsync();
            // A reply slower than TimeoutMs raises TimeoutException, which triggers the single
            // retry in SendWithResponse.
            if (read.Wait(function.TimeoutMs))
            {
                readObject = JObject.Parse(read.Result);
            }
            else
            {
                throw new TimeoutException();
            }
        }
        else
        {
            readObject = JObject.Parse(sr.ReadLine());
        }
        return Task.FromResult(readObject);
    }

    private static async Task<JObject> ExchangeMessageLinuxAsync(NamedPipeClientStream pipeClient, AbstractFunction function)
    { 
        using var jsonRpcNativeMessagingHost = new JsonRpcNativeMessagingHost(JsonRpc.Attach(pipeClient));

        // When TimeoutMs is zero or less, no token source is created and the call waits without a
        // deadline.
        using var tokenSource = function.TimeoutMs > 0 ? new CancellationTokenSource(function.TimeoutMs) : null;

        return JObject.Parse(await jsonRpcNativeMessagingHost.ExecuteFunctionAsync(function.ToJsonString(), tokenSource?.Token ?? CancellationToken.None));
    }
}
