/*
 * Turns an EngineModel into compact UTF-8 JSON and reads it back. Write emits the fields in a
 * fixed order, with the centroids sorted by cluster id. Read first rejects artifacts that begin
 * with a fixed four-byte zip signature, then parses with a depth limit and accepts only the exact
 * FormatTag. ReadModel then builds the model, and its Required lookups throw ModelFormatException
 * for absent properties. Parser and conversion errors of the listed kinds are rewrapped as
 * ModelFormatException, so callers can catch that one type for a bad artifact. Property names must
 * stay identical in Write and ReadModel.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WelveLia.TaskMining.Engine.Model;

/// <summary>Сериализация <see cref="EngineModel"/> в артефакт модели.</summary>
/// <remarks>
/// <para>
/// Формат — JSON. Центроиды записываются по возрастанию номера кластера, а не в порядке обхода словаря, чтобы один и тот же
/// набор данных всегда давал один и тот же артефакт.
/// </para>
/// </remarks>
public static class ModelFormat
{
    /// <summary>Метка формата артефакта.</summary>
    public const string FormatTag = "tm-engine-model/1";

    /// <summary>Сигнатура zip-контейнера, в котором хранились модели прежнего движка.</summary>
    private static readonly byte[] ZipSignature = [0x50, 0x4B, 0x03, 0x04];

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        Indented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// The deepest shape written is five levels: root, operations, operation, variantSequences and
    /// the inner array. Deeper input fails with JsonException, which Read reports as a damaged
    /// artifact.
    /// </summary>
    private static readonly JsonDocumentOptions ReaderOptions = new() { MaxDepth = 16 };

    /// <summary>Сериализует модель в артефакт, который прочитает <see cref="Read"/>.</summary>
    public static byte[] Write(EngineModel model)
    {
        // A null model throws ArgumentNullException, not ModelFormatException.
        ArgumentNullException.ThrowIfNull(model);
        using var stream = new MemoryStream();
        // The writer is disposed at the end of this block, before ToArray; disposing flushes its
        // buffered bytes into the stream, which would otherwise be incomplete.
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();
            writer.WriteString("format", FormatTag);
            writer.WriteString("modelVersion", model.ModelVersion);
            writer.WriteString("preprocessVersion", model.PreprocessVersion);
            writer.WriteString("tokenizeVersion", model.TokenizeVersion);
            writer.WriteString("embedderModel", model.EmbedderModel);
            writer.WriteNumber("embedderDimension", model.EmbedderDimension);
            writer.WriteNumber("embedBatchSize", model.EmbedBatchSize);

            writer.WriteStartArray("letters");
            // Letters keep their list order, and ReadModel restores them in the same order.
            foreach (var letter in model.Letters)
            {
                writer.WriteStartObject();
                writer.WriteNumber("clusterId", letter.ClusterId);
                writer.WriteBoolean("isMute", letter.IsMute);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            writer.WriteStartObject("centroids");
            // Sorting by key makes the same centroids give the same bytes. Ids are written as
            // invariant decimal text, such as "-1", which ReadModel parses back with
            // AllowLeadingSign.
            foreach (var (clusterId, centroid) in model.Centroids.OrderBy(static entry => entry.Key))
            {
                writer.WriteStartArray(clusterId.ToString(CultureInfo.InvariantCulture));
                foreach (var value in centroid)
                {
                    writer.WriteNumberValue(value);
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();

            writer.WriteStartObject("lettersByKey");
            // Keys become JSON property names and are written in the dictionary's own enumeration
            // order, unlike the centroids.
            foreach (var (key, letters) in model.LettersByKey)
            {
                writer.WriteStartArray(key);
                foreach (var localId in letters)
                {
                    writer.WriteNumberValue(localId);
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();

            writer.WriteStartArray("operations");
            foreach (var operation in model.Operations)
            {
                writer.WriteStartObject();
                writer.WriteNumber("localId", operation.LocalId);
                // A null department is written as JSON null, so the property is always present;
                // Required finds it, and GetString returns null again.
                if (operation.Department is null)
                {
                    writer.WriteNull("department");
                }
                else
                {
                    writer.WriteString("department", operation.Department);
                }

                WriteNumbers(writer, "sequence", operation.Sequence);
                writer.WriteStartArray("variantSequences");
                foreach (var variant in operation.VariantSequences)
                {
                    writer.WriteStartArray();
                    foreach (var localId in variant)
                    {
                        writer.WriteNumberValue(localId);
                    }

                    writer.WriteEndArray();
                }

                writer.WriteEndArray();
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            writer.WriteStartArray("processes");
            foreach (var process in model.Processes)
            {
                writer.WriteStartObject();
                writer.WriteNumber("localId", process.LocalId);
                WriteNumbers(writer, "coreOperationIds", process.CoreOperationIds);
                WriteNumbers(writer, "memberOperationIds", process.MemberOperationIds);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            // Process tuning values are written after the structure; ReadModel finds them by name,
            // not by position.
            writer.WriteNumber("processGapSeconds", model.ProcessGapSeconds);
            writer.WriteNumber("processMaxForeign", model.ProcessMaxForeign);
            writer.WriteNumber("processMinOperations", model.ProcessMinOperations);
            writer.WriteStartArray("excludedProcessNames");
            foreach (var name in model.ExcludedProcessNames)
            {
                writer.WriteStringValue(name);
            }

            writer.WriteEndArray();

            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    /// <summary>Разворачивает артефакт в модель.</summary>
    /// <exception cref="ModelFormatException">Артефакт не модель движка: zip-контейнер прежнего движка, неизвестный формат или битый (в том числе неполный) разбор.</exception>
    public static EngineModel Read(byte[] artifact)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        // A span shorter than four bytes simply does not match. A legacy zip model gets a
        // retraining message instead of a JSON parse error.
        if (artifact.AsSpan().StartsWith(ZipSignature))
        {
            throw new ModelFormatException("Модель обучена прежним движком, нужно переобучение.");
        }

        try
        {
            // Invalid JSON or nesting beyond 16 levels throws JsonException, which is caught
            // below.
            using var document = JsonDocument.Parse(artifact, ReaderOptions);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new ModelFormatException("Артефакт модели не является моделью движка: ожидался объект JSON.");
            }

            // A missing or non-string tag becomes null and fails the comparison, and the message
            // then shows an empty name.
            var format = root.TryGetProperty("format", out var formatElement) && formatElement.ValueKind == JsonValueKind.String
                ? formatElement.GetString()
                : null;
            if (format != FormatTag)
            {
                throw new ModelFormatException($"Неизвестный формат модели «{format}», поддерживается «{FormatTag}». Нужно переобучение.");
            }

            // ReadModel runs inside the try block, so its conversion failures are wrapped as well.
            return ReadModel(root);
        }
        catch (ModelFormatException)
        {
            // ModelFormatException from the checks or from Missing passes through with its own
            // message.
            throw;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException or KeyNotFoundException or ArgumentException or OverflowException)
        {
            // JsonElement getters throw InvalidOperationException on the wrong value kind and
            // FormatException on a value that does not fit, such as 12.5 read as an integer.
            // Duplicate property names make ToDictionary throw ArgumentException, and a cluster id
            // too large for int makes int.Parse throw OverflowException. Exceptions of other types
            // propagate unchanged.
            throw new ModelFormatException("Артефакт модели повреждён: " + exception.Message);
        }
    }

    /// <summary>
    /// Properties are found by name, so their order in the JSON does not matter and unknown
    /// properties are ignored. A JSON null counts as missing for the string fields, but department
    /// alone may be null.
    /// </summary>
    private static EngineModel ReadModel(JsonElement root) => new(
        Required(root, "modelVersion").GetString() ?? throw Missing("modelVersion"),
        Required(root, "preprocessVersion").GetString() ?? throw Missing("preprocessVersion"),
        Required(root, "tokenizeVersion").GetString() ?? throw Missing("tokenizeVersion"),
        Required(root, "embedderModel").GetString() ?? throw Missing("embedderModel"),
        Required(root, "embedderDimension").GetInt32(),
        Required(root, "embedBatchSize").GetInt32(),
        Required(root, "letters")
            .EnumerateArray()
            .Select(letter => new ModelLetter(Required(letter, "clusterId").GetInt32(), Required(letter, "isMute").GetBoolean()))
            .ToList(),
        Required(root, "centroids")
            .EnumerateObject()
            .ToDictionary(
                entry => int.Parse(entry.Name, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture),
                entry => entry.Value.EnumerateArray().Select(static coordinate => coordinate.GetDouble()).ToArray()),
        Required(root, "lettersByKey")
            .EnumerateObject()
            .ToDictionary(
                entry => entry.Name,
                entry => (IReadOnlyList<int>)entry.Value.EnumerateArray().Select(static letter => letter.GetInt32()).ToList(),
                StringComparer.Ordinal),
        Required(root, "operations")
            .EnumerateArray()
            .Select(operation => new ModelOperation(
                Required(operation, "localId").GetInt32(),
                Required(operation, "department").GetString(),
                Numbers(Required(operation, "sequence")),
                Required(operation, "variantSequences").EnumerateArray().Select(Numbers).ToList()))
            .ToList(),
        Required(root, "processes")
            .EnumerateArray()
            .Select(process => new ModelProcess(
                Required(process, "localId").GetInt32(),
                Numbers(Required(process, "coreOperationIds")),
                Numbers(Required(process, "memberOperationIds"))))
            .ToList(),
        Required(root, "processGapSeconds").GetDouble(),
        Required(root, "processMaxForeign").GetInt32(),
        Required(root, "processMinOperations").GetInt32(),
        Required(root, "excludedProcessNames").EnumerateArray().Select(name => name.GetString() ?? throw Missing("excludedProcessNames")).ToList());

    private static void WriteNumbers(Utf8JsonWriter writer, string name, int[] numbers)
    {
        writer.WriteStartArray(name);
        foreach (var number in numbers)
        {
            writer.WriteNumberValue(number);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// A value that is not an array throws InvalidOperationException, which Read reports as a
    /// damaged artifact.
    /// </summary>
    private static int[] Numbers(JsonElement element) => element.EnumerateArray().Select(static item => item.GetInt32()).ToArray();

    /// <summary>
    /// A property that is present with a JSON null value is returned; each caller decides whether
    /// null is allowed.
    /// </summary>
    private static JsonElement Required(JsonElement owner, string name) =>
        owner.TryGetProperty(name, out var value) ? value : throw Missing(name);

    /// <summary>
    /// The exception is returned rather than thrown so it can be used in throw expressions after
    /// `??`.
    /// </summary>
    private static ModelFormatException Missing(string name) => new("В артефакте модели нет обязательного поля «" + name + "» или оно пустое.");
}

/// <summary>Артефакт модели не разворачивается: не модель движка, неизвестный формат или битый.</summary>
public sealed class ModelFormatException(string message) : Exception(message);
