/*
 * Exposes three project-configuration operations as AI function tools that a chat model can call,
 * and each returns a Russian text reply instead of throwing. Every call opens its own async DI
 * scope, resolves IProjectConfigService and reads the current config first, so all lookups run
 * against a fresh snapshot. GetProjectConfig reports the levels and the notations enabled on each
 * one. ConfigureLevels creates one level bound to named notations, and SetNotation rebinds one
 * notation to levels chosen by number. Unknown names, access denials and other failures come back
 * as messages the model can read and act on.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection;
using WelveLia.AI.Services;

namespace WelveLia.AI.Tools;

public sealed class ConfigureProjectTool
{
    /// <summary>
    /// The provider is kept instead of a service instance so that each call resolves
    /// IProjectConfigService from a new scope, which is disposed when the call ends.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    public ConfigureProjectTool(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// AIFunctionFactory builds each tool's name and parameter schema from the method and its
    /// Description attributes, and it binds the CancellationToken parameter itself rather than
    /// exposing it to the model.
    /// </summary>
    public IEnumerable<AITool> AsAITools()
    {
        yield return AIFunctionFactory.Create(GetProjectConfig);
        yield return AIFunctionFactory.Create(ConfigureLevels);
        yield return AIFunctionFactory.Create(SetNotation);
    }

    [Description("Получить текущую конфигурацию проекта: уровни декомпозиции и нотации на каждом уровне. Вызови ПЕРВЫМ чтобы понять состояние проекта.")]
    public async Task<string> GetProjectConfig(CancellationToken cancellationToken = default)
    {
        try
        {
            await using var scope = _serviceProvider.CreateAsyncScope();
            var configService = scope.ServiceProvider.GetRequiredService<IProjectConfigService>();
            var config = await configService.GetConfigAsync(cancellationToken);

            // An empty level list means the project is not set up. The reply still lists the
            // notation names so the model can go straight to ConfigureLevels.
            if (config.Levels.Count == 0)
            {
                var notationNames = config.Notations.Select(notation => notation.Name).ToList();
                return $"Проект не настроен: уровни декомпозиции не созданы. Используй ConfigureLevels для создания.\r\nДоступные нотации: {string.Join(", ", notationNames)}";
            }

            var lines = config.Levels.Select(level =>
            {
                // A notation belongs to a level when its EnabledLevelNumbers contains the level's
                // Number, not its Id. For example, BPMN enabled for 1,2 on level 2 «Процессы»
                // gives "  Уровень 2 «Процессы»: BPMN".
                var enabledNotations = config.Notations
                    .Where(notation => notation.EnabledLevelNumbers.Contains(level.Number))
                    .Select(notation => notation.Name)
                    .ToList();
                var notationsStr = enabledNotations.Count > 0 ? string.Join(", ", enabledNotations) : "нет нотаций";
                return $"  Уровень {level.Number} «{level.Name}»: {notationsStr}";
            }).ToList();

            return $"Текущая конфигурация проекта:\r\n{string.Join("\n", lines)}\r\n\r\nВсе доступные нотации: {string.Join(", ", config.Notations.Select(notation => notation.Name))}";
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, becomes a message string, so the model sees the
            // error instead of a faulted call.
            return $"Ошибка получения конфигурации: {ex.Message}";
        }
    }

    [Description("Создать уровень декомпозиции процессов с привязкой к нотациям. Вызывай последовательно для каждого уровня (от верхнего к нижнему).")]
    public async Task<string> ConfigureLevels(
        [Description("Название уровня (например: 'Бизнес-направления', 'Процессы', 'Подпроцессы')")] string levelName,
        [Description("Названия нотаций через запятую (например: 'VAD, BPMN'). Получи список через GetProjectConfig.")] string notationNames,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var scope = _serviceProvider.CreateAsyncScope();
            var configService = scope.ServiceProvider.GetRequiredService<IProjectConfigService>();
            var config = await configService.GetConfigAsync(cancellationToken);

            // RemoveEmptyEntries with TrimEntries turns " VAD, ,BPMN " into ["VAD","BPMN"]. An
            // empty or all-comma input yields nothing and is caught by the no-notation check
            // below.
            var parsedNames = notationNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var notationIds = new List<int>();
            var missingNames = new List<string>();

            foreach (var name in parsedNames)
            {
                // Matching ignores case, so "bpmn" resolves to BPMN. A name given twice adds its
                // Id twice.
                var notation = config.Notations.FirstOrDefault(notation => notation.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (notation is not null)
                    notationIds.Add(notation.Id);
                else
                    missingNames.Add(name);
            }

            // One unknown name rejects the whole request before anything is created, so a level is
            // never created with only part of the requested notations.
            if (missingNames.Count > 0)
            {
                return $"Нотации не найдены: {string.Join(", ", missingNames)}. Доступные: {string.Join(", ", config.Notations.Select(notation => notation.Name))}";
            }

            if (notationIds.Count == 0)
            {
                return $"Укажи хотя бы одну нотацию. Доступные: {string.Join(", ", config.Notations.Select(notation => notation.Name))}";
            }

            await configService.CreateLevelAsync(levelName, notationIds, cancellationToken);
            var normalized = string.Join(", ", parsedNames);
            // The total comes from the snapshot read before creation plus one. For example, with 2
            // existing levels the reply says "Всего уровней: 3". The echoed names are the trimmed
            // input, not the stored spelling.
            return $"Уровень «{levelName}» создан с нотациями: {normalized}. Всего уровней: {config.Levels.Count + 1}.";
        }
        catch (AiAccessDeniedException ex)
        {
            // Access-denied messages are passed through without the generic error prefix.
            return ex.Message;
        }
        catch (Exception ex)
        {
            return $"Ошибка создания уровня: {ex.Message}";
        }
    }

    [Description("Изменить привязку нотации к уровням. Указывает, на каких уровнях доступна данная нотация.")]
    public async Task<string> SetNotation(
        [Description("Название нотации (например: 'VAD', 'BPMN', 'Workflow', 'EPC'). Получи список через GetProjectConfig.")] string notationName,
        [Description("Номера уровней через запятую (например: '1,2'). Нумерация с 1.")] string levelNumbers,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await using var scope = _serviceProvider.CreateAsyncScope();
            var configService = scope.ServiceProvider.GetRequiredService<IProjectConfigService>();
            var config = await configService.GetConfigAsync(cancellationToken);

            var notation = config.Notations.FirstOrDefault(item => item.Name.Equals(notationName, StringComparison.OrdinalIgnoreCase));
            if (notation is null)
            {
                return $"Нотация «{notationName}» не найдена. Доступные: {string.Join(", ", config.Notations.Select(item => item.Name))}";
            }

            // Non-numeric parts become -1 and are dropped along with zero and negatives, so "1, x,
            // 0, 3" yields [1,3]. Invalid entries are ignored silently.
            var parsedNumbers = levelNumbers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(str => int.TryParse(str, out var num) ? num : -1)
                .Where(num => num > 0)
                .ToList();

            if (parsedNumbers.Count == 0)
            {
                return "Укажи хотя бы один номер уровня (начиная с 1).";
            }

            var levelIds = new List<int>();
            var notFound = new List<int>();

            foreach (var number in parsedNumbers)
            {
                // Levels are looked up by their Number, but it is the level's Id that goes to the
                // service.
                var level = config.Levels.FirstOrDefault(level => level.Number == number);
                if (level is not null)
                    levelIds.Add(level.Id);
                else
                    notFound.Add(number);
            }

            // As in ConfigureLevels, a single missing level stops the call before any change is
            // made.
            if (notFound.Count > 0)
            {
                return $"Уровни не найдены: {string.Join(", ", notFound)}. Всего уровней: {config.Levels.Count}.";
            }

            await configService.UpdateNotationLevelsAsync(notation.Id, levelIds.ToArray(), cancellationToken);
            // Descriptions are re-resolved from the pre-update snapshot. Every number was found
            // above, so the null filter removes nothing, and a number repeated in the input is
            // listed twice.
            var levelDescriptions = parsedNumbers
                .Select(num => config.Levels.FirstOrDefault(level => level.Number == num))
                .Where(level => level is not null)
                .Select(level => $"{level!.Number} «{level.Name}»");
            return $"Нотация «{notation.Name}» теперь доступна на уровнях: {string.Join(", ", levelDescriptions)}.";
        }
        catch (AiAccessDeniedException ex)
        {
            return ex.Message;
        }
        catch (Exception ex)
        {
            return $"Ошибка привязки нотации: {ex.Message}";
        }
    }
}
