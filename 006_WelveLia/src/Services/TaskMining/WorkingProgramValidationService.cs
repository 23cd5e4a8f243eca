/*
 * Checks a proposed working-program process name or URL and reports whether it is usable, an exact
 * duplicate, or overlapping with existing rules. ValidateProcessNameAsync runs the stages in a
 * fixed order: an emptiness check, URL parsing and normalization when the request is a URL, text
 * rules, an activity-event lookup for new programs taken from events, a database duplicate query,
 * and finally an in-memory conflict scan. Each failing stage returns at once with only the first
 * error. Conflicts never make the result invalid; they are reported alongside IsValid true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.TaskRecorder.Enums;
using WelveLia.InputModels.TaskRecorder;
using WelveLia.Infrastructure.Clickhouse.Repositories;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Models.Responses.TaskRecorder;
using WelveLia.Services.TaskMining.Interfaces;

namespace WelveLia.Services.TaskMining;

public class WorkingProgramValidationService : IWorkingProgramValidationService
{
    /// <summary>
    /// Applied to the raw URL before parsing and again to the normalized URL or plain name inside
    /// ValidateProcessName.
    /// </summary>
    private const int MaxProcessNameLength = 2048;
    private readonly PSDatabaseContext _dbContext;
    private readonly IWorkingProgramsRepository _workingProgramsRepository;

    public WorkingProgramValidationService(PSDatabaseContext dbContext, IWorkingProgramsRepository workingProgramsRepository)
    {
        _dbContext = dbContext;
        _workingProgramsRepository = workingProgramsRepository;
    }

    public async Task<ProcessNameValidationResult> ValidateProcessNameAsync(ValidateProcessNameRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ProcessName))
        {
            return new ProcessNameValidationResult(
                IsValid: false,
                HasDuplicate: false,
                HasConflicts: false,
                NormalizedProcessName: null,
                Error: new ValidationDetail(WorkingProgramValidationErrorType.Empty, Array.Empty<int>(), null),
                Conflicts: Array.Empty<ConflictInfo>());
        }

        string normalizedProcessName;
        ValidationResult processNameValidation;

        if (request.IsUrl)
        {
            var urlValidation = ValidateUrl(request.ProcessName);
            if (!urlValidation.IsValid)
            {
                return new ProcessNameValidationResult(
                    IsValid: false,
                    HasDuplicate: false,
                    HasConflicts: false,
                    NormalizedProcessName: null,
                    Error: urlValidation.Error,
                    Conflicts: Array.Empty<ConflictInfo>());
            }

            // The rebuilt URL goes through the same text rules as a plain name, so it is the
            // normalized form that is length-checked and later compared for duplicates and
            // conflicts.
            normalizedProcessName = urlValidation.NormalizedUrl ?? request.ProcessName;
            processNameValidation = ValidateProcessName(normalizedProcessName, MaxProcessNameLength);
        }
        else
        {
            processNameValidation = ValidateProcessName(request.ProcessName, MaxProcessNameLength);
            // Plain names are kept exactly as sent, with no trimming or case folding; the later
            // comparisons ignore case instead.
            normalizedProcessName = request.ProcessName;
        }

        if (!processNameValidation.IsValid)
        {
            return new ProcessNameValidationResult(
                IsValid: false,
                HasDuplicate: false,
                HasConflicts: false,
                NormalizedProcessName: null,
                Error: processNameValidation.Error,
                Conflicts: Array.Empty<ConflictInfo>());
        }

        // Only for a new program created from recorded events: the original, unnormalized name
        // must still be found among activity events, otherwise the request is rejected.
        if (request.IsNewFromEvents && !request.ProgramId.HasValue && !string.IsNullOrWhiteSpace(request.OriginalProcessName))
        {
            var processNames = await _workingProgramsRepository.SearchProcessNamesFromActivityEventsAsync(request.OriginalProcessName, 1, 1);
            if (processNames is null || !processNames.Any())
            {
                return new ProcessNameValidationResult(
                    IsValid: false,
                    HasDuplicate: false,
                    HasConflicts: false,
                    NormalizedProcessName: null,
                    Error: new ValidationDetail(WorkingProgramValidationErrorType.ActivityEventNotFound, Array.Empty<int>(), null),
                    Conflicts: Array.Empty<ConflictInfo>());
            }
        }

        // A duplicate needs the same name ignoring case and the same search option; the program
        // being edited is excluded, so re-saving an unchanged program does not match itself.
        // "Chrome.exe" with ExactMatch duplicates "chrome.exe" with ExactMatch, but not
        // "chrome.exe" with StartsWith, which is left to the conflict scan.
        var duplicateExists = await _dbContext.WorkingPrograms
            .AnyAsync(program =>
                program.ProcessName.ToLower() == normalizedProcessName.ToLower() &&
                (int)program.ProgramSearchOption == (int)request.ProgramSearchOption &&
                (request.ProgramId == null || program.Id != request.ProgramId.Value));

        if (duplicateExists)
        {
            return new ProcessNameValidationResult(
                IsValid: false,
                HasDuplicate: true,
                HasConflicts: false,
                NormalizedProcessName: normalizedProcessName,
                Error: new ValidationDetail(WorkingProgramValidationErrorType.Duplicate, Array.Empty<int>(), null),
                Conflicts: Array.Empty<ConflictInfo>());
        }

        var conflicts = await CheckConflictsAsync(normalizedProcessName, request.ProgramSearchOption, request.ProgramId);

        return new ProcessNameValidationResult(
            IsValid: true,
            HasDuplicate: false,
            HasConflicts: conflicts.Count > 0,
            NormalizedProcessName: normalizedProcessName,
            Error: null,
            Conflicts: conflicts);
    }

    /// <summary>
    /// Checks run in order: length, then control characters, then content. All control-character
    /// positions are collected rather than stopping at the first, so "ab\tc\n" reports indices 2
    /// and 4.
    /// </summary>
    private static ValidationResult ValidateProcessName(string processName, int maxLength)
    {
        if (processName.Length > maxLength)
        {
            return new ValidationResult(
                IsValid: false,
                Error: new ValidationDetail(
                    WorkingProgramValidationErrorType.MaxLength,
                    Array.Empty<int>(),
                    new Dictionary<string, object>
                    {
                        ["maxLength"] = maxLength
                    }));
        }

        var invalidSymbols = new List<int>();
        for (var index = 0; index < processName.Length; index++)
        {
            var character = processName[index];
            if (character is '\t' or '\n' or '\r' || char.IsControl(character))
            {
                invalidSymbols.Add(index);
            }
        }

        if (invalidSymbols.Count > 0)
        {
            return new ValidationResult(
                IsValid: false,
                Error: new ValidationDetail(
                    WorkingProgramValidationErrorType.ControlCharacters,
                    invalidSymbols,
                    null));
        }

        // Rejects names made only of non-alphanumeric characters, e.g. "--." fails while "a-"
        // passes.
        if (string.IsNullOrWhiteSpace(processName) || IsOnlyPunctuation(processName))
        {
            return new ValidationResult(
                IsValid: false,
                Error: new ValidationDetail(WorkingProgramValidationErrorType.InvalidContent, Array.Empty<int>(), null));
        }

        return new ValidationResult(IsValid: true, Error: null);
    }

    /// <summary>
    /// Accepts only absolute http or https URLs; anything Uri.TryCreate cannot parse, or a relative
    /// path, fails as InvalidUrl before the scheme is looked at.
    /// </summary>
    private static UrlValidationResult ValidateUrl(string url)
    {
        if (url.Length > MaxProcessNameLength)
        {
            return new UrlValidationResult(
                IsValid: false,
                NormalizedUrl: null,
                Error: new ValidationDetail(
                    WorkingProgramValidationErrorType.MaxLength,
                    Array.Empty<int>(),
                    new Dictionary<string, object>
                    {
                        ["maxLength"] = MaxProcessNameLength
                    }));
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return new UrlValidationResult(
                IsValid: false,
                NormalizedUrl: null,
                Error: new ValidationDetail(WorkingProgramValidationErrorType.InvalidUrl, Array.Empty<int>(), null));
        }

        if (uri.Scheme is not ("http" or "https"))
        {
            return new UrlValidationResult(
                IsValid: false,
                NormalizedUrl: null,
                Error: new ValidationDetail(WorkingProgramValidationErrorType.InvalidScheme, Array.Empty<int>(), null));
        }

        var normalized = NormalizeUrl(uri);

        return new UrlValidationResult(
            IsValid: true,
            NormalizedUrl: normalized,
            Error: null);
    }

    private static string NormalizeUrl(Uri uri)
    {
        var scheme = uri.Scheme.ToLowerInvariant();
        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath.TrimEnd('/');

        if (path == "/")
        {
            path = string.Empty;
        }

        var port = uri.IsDefaultPort ? string.Empty : $":{uri.Port}";
        var query = uri.Query;

        return $"{scheme}://{host}{port}{path}{query}";
    }

    /// <summary>
    /// Loads id, name and option of every program without tracking and tests each in memory,
    /// because whether two rules overlap depends on both rows' search options. The program being
    /// edited is skipped. Rows with the same name and option were already rejected as duplicates,
    /// so what remains here are the cross-option and pattern overlaps.
    /// </summary>
    private async Task<IReadOnlyList<ConflictInfo>> CheckConflictsAsync(string processName, ProgramsSearchOptionsType programSearchOption, int? programId)
    {
        var existingPrograms = await _dbContext.WorkingPrograms
            .AsNoTracking()
            .Select(p => new { p.Id, p.ProcessName, p.ProgramSearchOption })
            .ToListAsync();

        var conflicts = new List<ConflictInfo>();

        foreach (var existingWithoutDup in existingPrograms)
        {
            if (programId.HasValue && existingWithoutDup.Id == programId.Value)
            {
                continue;
            }

            if (RulesOverlap(processName, programSearchOption, existingWithoutDup.ProcessName, existingWithoutDup.ProgramSearchOption))
            {
                conflicts.Add(new ConflictInfo(
                    existingWithoutDup.Id,
                    existingWithoutDup.ProcessName,
                    (int)existingWithoutDup.ProgramSearchOption));
            }
        }

        return conflicts;
    }

    /// <summary>
    /// Overlap is checked both ways: the new rule's pattern against the existing name, and the
    /// existing rule's pattern against the new name. Example: new "chrome" with StartsWith and
    /// existing "chrome.exe" with ExactMatch overlap, because "chrome.exe" starts with "chrome".
    /// </summary>
    private static bool RulesOverlap(string newProcessName, ProgramsSearchOptionsType newSearchOption, string existingProcessName, ProgramsSearchOptionsType existingSearchOption)
    {
        if (MatchesPattern(existingProcessName, newProcessName, newSearchOption) ||
            MatchesPattern(newProcessName, existingProcessName, existingSearchOption))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tests whether variant is matched by pattern under the given option, comparing ordinally and
    /// ignoring case; an option value outside the four handled ones never matches.
    /// </summary>
    private static bool MatchesPattern(string variant, string pattern, ProgramsSearchOptionsType option)
    {
        return option switch
        {
            ProgramsSearchOptionsType.ExactMatch => string.Equals(variant, pattern, StringComparison.OrdinalIgnoreCase),
            ProgramsSearchOptionsType.StartsWith => variant.StartsWith(pattern, StringComparison.OrdinalIgnoreCase),
            ProgramsSearchOptionsType.SubstringMatch => variant.Contains(pattern, StringComparison.OrdinalIgnoreCase),
            ProgramsSearchOptionsType.EndsWith => variant.EndsWith(pattern, StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// A string that trims to nothing returns false here, so whitespace-only input is left to the
    /// IsNullOrWhiteSpace checks.
    /// </summary>
    private static bool IsOnlyPunctuation(string value)
    {
        var trimmed = value.Trim();
        return trimmed.Length > 0 && trimmed.All(character => !char.IsLetterOrDigit(character));
    }
}
