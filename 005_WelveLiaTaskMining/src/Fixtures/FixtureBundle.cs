/*
 * Finds the showcase fixture directory and reads the recorders.json sidecar from it into typed
 * records. Locate checks three places in a fixed order. First comes a configured path, which must
 * exist or the call throws with no fallback. Next it walks up the directory tree from the current
 * directory. Last it looks beside the application's base directory. ReadRecorders expects a
 * directory such as the one Locate returns. Each recorder nests its own list of traces.
 */
using Newtonsoft.Json;
using WelveLia.TaskMining.Ingest.Dtos;

namespace WelveLia.TaskMining.Fixtures;

/// <summary>
/// Запись сайдкара мониторов <c>recorders.json</c>: монитор, сотрудник и его трейсы.
/// </summary>
public class FixtureRecorderDto
{
    [JsonProperty("recorder_id")]
    public int RecorderId { get; set; }

    [JsonProperty("employee")]
    public string Employee { get; set; } = string.Empty;

    [JsonProperty("department")]
    public string Department { get; set; } = string.Empty;

    [JsonProperty("position")]
    public string Position { get; set; } = string.Empty;

    /// <summary>
    /// If the JSON has no "traces" key, the initializer leaves an empty list rather than null.
    /// </summary>
    [JsonProperty("traces")]
    public List<FixtureTraceDto> Traces { get; set; } = [];
}

/// <summary>
/// A trace here has an integer id, while the ingest DTOs carry trace ids as strings. Date stays an
/// unparsed string.
/// </summary>
public class FixtureTraceDto
{
    [JsonProperty("trace_id")]
    public int TraceId { get; set; }

    [JsonProperty("first_epoch")]
    public double FirstEpoch { get; set; }

    [JsonProperty("last_epoch")]
    public double LastEpoch { get; set; }

    [JsonProperty("date")]
    public string Date { get; set; } = string.Empty;
}

/// <summary>
/// Raised by the locator in three cases: a configured directory is missing, all searches fail, or
/// recorders.json is absent.
/// </summary>
public class FixtureNotFoundException : Exception
{
    public FixtureNotFoundException(string message) : base(message) { }
}

public static class FixtureBundleLocator
{
    /// <summary>
    /// Used only in the final error message. The search itself rebuilds the same segments with
    /// Path.Combine.
    /// </summary>
    private const string FixtureRelativePath = "Fixtures/Data/showcase_bundle";

    /// <summary>
    /// Ищет каталог фикстуры: путь из настроек, затем вверх по дереву от текущего
    /// каталога, затем рядом с приложением.
    /// </summary>
    public static string Locate(string? configuredPath)
    {
        // A null, empty or whitespace-only setting counts as unset and falls through to the
        // search.
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            if (!Directory.Exists(configuredPath))
                throw new FixtureNotFoundException(
                    $"фикстура витрины: каталог из настроек не существует: {configuredPath}");

            return configuredPath;
        }

        var fromCwd = WalkUp(Directory.GetCurrentDirectory());
        if (fromCwd != null)
            return fromCwd;

        var beside = Path.Combine(AppContext.BaseDirectory, "Fixtures", "Data", "showcase_bundle");
        if (Directory.Exists(beside))
            return beside;

        throw new FixtureNotFoundException(
            $"фикстура витрины не найдена: ни вверх по дереву от {Directory.GetCurrentDirectory()} " +
            $"({FixtureRelativePath}), ни рядом с приложением ({beside}). " +
            $"Задайте путь явно в TaskMiningFixtureSettings:BundleDirectory.");
    }

    private static string? WalkUp(string startDirectory)
    {
        // Climbs until Parent returns null at the filesystem root. Nearer levels win, and at each
        // level the direct layout wins over the one nested under WelveLia.TaskMining. For a start
        // of /a/b, the order is /a/b/Fixtures/Data/showcase_bundle, then
        // /a/b/WelveLia.TaskMining/Fixtures/Data/showcase_bundle, then the same two under /a, and
        // so on.
        for (var dir = new DirectoryInfo(startDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "Fixtures", "Data", "showcase_bundle");
            if (Directory.Exists(candidate))
                return candidate;

            var nested = Path.Combine(dir.FullName, "WelveLia.TaskMining", "Fixtures",
                "Data", "showcase_bundle");
            if (Directory.Exists(nested))
                return nested;
        }

        return null;
    }

    /// <summary>
    /// Читает сайдкар мониторов <c>recorders.json</c> из каталога фикстуры.
    /// </summary>
    public static IReadOnlyList<FixtureRecorderDto> ReadRecorders(string bundleDir)
    {
        var path = Path.Combine(bundleDir, "recorders.json");
        if (!File.Exists(path))
            throw new FixtureNotFoundException(
                $"фикстура витрины: отсутствует сайдкар мониторов {path}. " +
                $"Без него трейсы не привяжутся к мониторам и разрезы по сотрудникам будут пустыми.");

        // The ?? [] covers a file whose whole content deserializes to null, for example the
        // literal null. Malformed JSON still throws from JsonConvert.
        return JsonConvert.DeserializeObject<List<FixtureRecorderDto>>(File.ReadAllText(path))
               ?? [];
    }
}
