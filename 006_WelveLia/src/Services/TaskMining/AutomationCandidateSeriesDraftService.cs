/*
 * Asks the LLM to draft a screen-recording task, a title plus a description, for one automation
 * candidate. GenerateAsync loads the candidate's details and builds a JSON request from a prompt
 * generated from its snapshot. It attaches a schema that requires exactly Title and Description
 * and sends a fixed system instruction alongside. Normalize then trims the reply, fills in a
 * missing title and enforces the length limits.
 */
using System.Text.Json;
using WelveLia.AI.Services;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.Services.TaskMining.Dtos;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining;

public class AutomationCandidateSeriesDraftService
{
    private readonly IAutomationCandidateService _candidateService;
    private readonly ILLMService _llmService;

    /// <summary>
    /// These limits are enforced only by Cut in Normalize. The 100-character title length in the
    /// system prompt is a request to the model, not a check.
    /// </summary>
    internal const int TitleMaxLength = 200;
    internal const int DescriptionMaxLength = 2000;

    public AutomationCandidateSeriesDraftService(
        IAutomationCandidateService candidateService,
        ILLMService llmService)
    {
        _candidateService = candidateService;
        _llmService = llmService;
    }

    public async Task<TaskRecordSeriesDraftDto> GenerateAsync(Guid candidateId, CancellationToken cancellationToken)
    {
        // An unknown candidate fails here with NotFoundException, before any LLM call is made.
        var details = await _candidateService.GetDetailsAsync(candidateId, cancellationToken)
            ?? throw new NotFoundException("Кандидат на автоматизацию не найден");

        // The schema is passed twice: inside the request as response_format, and again serialized
        // with System.Text.Json as the separate schema argument of CompleteStructured.
        var payload = new
        {
            type = "object",
            additionalProperties = false,
            properties = new
            {
                Title = new { type = "string" },
                Description = new { type = "string" },
            },
            required = new[] { "Title", "Description" },
        };

        // The request is serialized with Newtonsoft rather than System.Text.Json. ImageData is an
        // empty array because the candidate has no image to send.
        var jsonPayload = Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            Prompt = BuildPrompt(details),
            Options = new Dictionary<string, object>
            {
                ["response_format"] = payload,
            },
            ImageData = Array.Empty<byte>(),
        });

        TaskRecordSeriesDraftDto draft;
        try
        {
            draft = await _llmService.CompleteStructured<TaskRecordSeriesDraftDto>(
                jsonPayload,
                BuildSystemContext(),
                JsonSerializer.Serialize(payload),
                cancellationToken: cancellationToken);
        }
        catch (JsonException)
        {
            // Only JSON parse failures become a retryable BadRequestException. Any other exception
            // from the LLM call propagates unchanged.
            throw new BadRequestException("ИИ вернул некорректный ответ, попробуйте ещё раз");
        }

        return Normalize(draft, details);
    }

    /// <summary>
    /// Produces indented JSON of the snapshot. Performers are sent as a count, not names. The
    /// average duration uses Math.Round's default banker's rounding, so 12.5 becomes 12 and 13.5
    /// becomes 14.
    /// </summary>
    internal static string BuildPrompt(AutomationCandidateDetailsDto details)
    {
        var snapshot = details.Snapshot;

        var promptData = new
        {
            objectKind = SourceKindName(details.SourceKind),
            name = snapshot.Name,
            objectType = snapshot.ObjectType,
            department = details.SourceDepartment,
            steps = snapshot.Flow,
            performers = snapshot.PerformerNames.Count,
            occurrences = snapshot.Support,
            avgDurationSeconds = (int)Math.Round(snapshot.AvgDurationS),
        };

        return Newtonsoft.Json.JsonConvert.SerializeObject(promptData, Newtonsoft.Json.Formatting.Indented);
    }

    private static string BuildSystemContext()
    {
        // The culture is read on every call, so the answer language follows the current thread
        // culture.
        return
            $"""
            Ты — аналитик процессов, который ставит сотруднику задание записать свою работу экранным
            рекордером. На вход ты получаешь карточку процесса или операции из системы task mining:
            название, шаги, подразделение и то, как часто и как долго процесс выполняется.

            Верни два поля:
            1. Title — название задания, до 100 символов, без кавычек и точки в конце.
               Формулируй как задачу сотруднику, например «Записать оформление заявки в CRM».
            2. Description — инструкция сотруднику, что именно записать: с какого действия начать,
               какие шаги пройти, чем закончить. 3-6 предложений, обращение на «вы», без нумерации
               вида «Шаг 1». Опирайся только на шаги из входных данных, не выдумывай системы и поля,
               которых там нет. В конце напомни не открывать во время записи посторонние программы
               и личную переписку.

            Язык ответа: {System.Globalization.CultureInfo.CurrentCulture}.
            """;
    }

    /// <summary>
    /// A null draft is treated as empty on both fields and throws. A title with an empty
    /// description is accepted and returned with an empty description.
    /// </summary>
    internal static TaskRecordSeriesDraftDto Normalize(TaskRecordSeriesDraftDto? draft, AutomationCandidateDetailsDto details)
    {
        var title = draft?.Title?.Trim() ?? string.Empty;
        var description = draft?.Description?.Trim() ?? string.Empty;

        if (title.Length == 0 && description.Length == 0)
        {
            throw new BadRequestException("ИИ не смог составить задание, попробуйте ещё раз");
        }

        if (title.Length == 0)
        {
            // For example, a Process candidate named X gets the title Записать процесс «X».
            title = $"Записать {SourceKindName(details.SourceKind)} «{details.Snapshot.Name}»";
        }

        return new TaskRecordSeriesDraftDto(
            Cut(title, TitleMaxLength),
            Cut(description, DescriptionMaxLength));
    }

    private static string SourceKindName(AutomationCandidateSourceKind sourceKind)
    {
        // Every kind other than Process, including undefined enum values, falls back to the
        // operation wording.
        return sourceKind switch
        {
            AutomationCandidateSourceKind.Process => "процесс",
            _ => "операцию",
        };
    }

    private static string Cut(string value, int maxLength)
    {
        // Trailing whitespace is trimmed after cutting. A 205-character title whose 200th
        // character is a space therefore ends up shorter than 200.
        return value.Length <= maxLength
            ? value
            : value[..maxLength].TrimEnd();
    }
}
