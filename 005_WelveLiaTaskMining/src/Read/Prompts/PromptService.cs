/*
 * Stores per-key text overrides for the naming prompts in the NamingPromptOverrides table and
 * combines them with the built-in definitions from PromptRegistry. GetAllAsync pairs each
 * registered prompt with its stored row, if any, for display. SaveAsync validates text with
 * PromptValidator before inserting or updating a row, and ResetAsync deletes the row so the
 * built-in template applies again. GetOverridesAsync gives callers only rows whose key is
 * registered and whose text passes validation.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.TaskMining.Models;
using WelveLia.TaskMining.Persistence;

namespace WelveLia.TaskMining.Read.Prompts;

public class PromptService
{
    private readonly TaskMiningDbContext _context;

    public PromptService(TaskMiningDbContext context)
    {
        _context = context;
    }

    public async Task<IReadOnlyList<PromptDto>> GetAllAsync(CancellationToken cancellationToken)
    {
        // Rows with keys missing from the registry are loaded but never returned, because the
        // projection below starts from PromptRegistry.All.
        var overrides = await _context.NamingPromptOverrides
            .ToDictionaryAsync(prompt => prompt.Key, prompt => prompt.Text, cancellationToken);

        return PromptRegistry.All
            .Select(definition =>
            {
                // The text is set only when the key is found, which is why it is dereferenced with
                // ! just below.
                var isOverridden = overrides.TryGetValue(definition.Key, out var text);
                return new PromptDto(
                    definition.Key,
                    definition.DisplayName,
                    definition.DefaultText,
                    isOverridden ? text! : definition.DefaultText,
                    isOverridden);
            })
            .ToList();
    }

    public async Task SaveAsync(string key, string text, CancellationToken cancellationToken)
    {
        // An unknown key is rejected before any database access, so no row can be created for an
        // unregistered prompt.
        if (!PromptRegistry.TryGet(key, out var definition))
        {
            throw new KeyNotFoundException($"Неизвестный промпт: {key}");
        }

        var validation = PromptValidator.Validate(definition, text);
        if (!validation.IsValid)
        {
            // The validator's human-readable message becomes the exception message.
            throw new ArgumentException(validation.Error);
        }

        var existing = await _context.NamingPromptOverrides
            .FirstOrDefaultAsync(prompt => prompt.Key == key, cancellationToken);

        // Upsert by key: at most one row per key is created here, and later saves overwrite it.
        if (existing is null)
        {
            _context.NamingPromptOverrides.Add(new NamingPromptOverride
            {
                Key = key,
                Text = text,
                UpdatedAt = DateTime.UtcNow,
            });
        }
        else
        {
            existing.Text = text;
            existing.UpdatedAt = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task ResetAsync(string key, CancellationToken cancellationToken)
    {
        var existing = await _context.NamingPromptOverrides
            .FirstOrDefaultAsync(prompt => prompt.Key == key, cancellationToken);
        if (existing is null)
        {
            // Resetting a prompt that has no override does nothing and skips SaveChangesAsync.
            return;
        }

        _context.NamingPromptOverrides.Remove(existing);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyDictionary<string, string>> GetOverridesAsync(CancellationToken cancellationToken)
    {
        var rows = await _context.NamingPromptOverrides
            .ToDictionaryAsync(prompt => prompt.Key, prompt => prompt.Text, cancellationToken);

        // Невалидный или неизвестный override отбрасывается — тогда используется встроенный шаблон.
        return rows
            .Where(pair =>
                PromptRegistry.TryGet(pair.Key, out var definition)
                && PromptValidator.Validate(definition, pair.Value).IsValid)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
    }
}
