/*
 * Provides shared storage and AI logic for hypotheses tied to a project: list, get, create, update
 * and delete work directly on the Entity Framework set of TEntity. Two flows involve the language
 * model. In generation, the derived class builds a prompt; the base sends it with a JSON schema
 * asking for a list of hypotheses and hands the result back for saving. In confirmation, one
 * stored hypothesis is turned into a prompt, and the model's approval verdict and recommendation
 * are written onto it. Derived classes supply project filtering, prompt building and saving, while
 * this class holds the database context, clock, model client, mapper and localizer.
 */
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using WelveLia.AI.Services;
using WelveLia.Application.DTOs.ProcessAnalysis;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Interfaces.Core.Utilits;
using WelveLia.Domain.Common.Entities.Hypothesis;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces.Core.Identity.Users;
using System.Text.Json;

namespace WelveLia.Services.Hypothesis;

/// <summary>
/// TKey identifies a project only; individual hypotheses are always addressed by Guid.
/// </summary>
public abstract class BaseHypothesisService<TEntity, TKey> : IBaseHypothesisService<TEntity, TKey>
    where TEntity : EntityAiHypothesis
    where TKey : struct, IEquatable<TKey>
{
    protected readonly ILLMService _llmService;
    protected readonly IDateTimeProvider _dateTimeProvider;
    protected readonly PSDatabaseContext _dbContext;
    protected readonly IStringLocalizer<SharedResource> _localizer;

    /// <summary>
    /// GetAllHypotheses adds filters and a projection to this query before running it, so it must
    /// stay an IQueryable the database can translate.
    /// </summary>
    protected abstract IQueryable<TEntity> FilterByProject(TKey projectId);
    protected abstract Task<LlmPrompt> CreateLlmPromptAsync(
        TKey projectId,
        CancellationToken cancellationToken);

    protected abstract Task<LlmPrompt> CreateConfirmationPromptAsync(
        TEntity hypothesis,
        CancellationToken cancellationToken);

    /// <summary>
    /// Receives whatever the model returned, possibly an empty list; the base never calls
    /// SaveChangesAsync after this, so the implementation must persist its own changes.
    /// </summary>
    protected abstract Task SaveNewHypotheses(
        IEnumerable<HypothesisDto> fromLlm,
        TKey projectId,
        CancellationToken ct);

    private readonly IMapper _mapper;

    protected BaseHypothesisService(PSDatabaseContext dbContext, IDateTimeProvider dateTimeProvider, ILLMService llmService,
        IMapper mapper, Microsoft.Extensions.Localization.IStringLocalizer<SharedResource> localizer)
    {
        _dbContext = dbContext;
        _dateTimeProvider = dateTimeProvider;
        _llmService = llmService;
        _mapper = mapper;
        _localizer = localizer;
    }

    /// <summary>
    /// The steps run strictly in order (prompt, model call, save), and a failed model call stops
    /// the flow before anything is saved.
    /// </summary>
    public async Task Generate(
        GenerateHypothesesDto<TKey> dto,
        CancellationToken cancellationToken)
    {
        var llmPrompt = await CreateLlmPromptAsync(dto.ProjectId, cancellationToken);

        var fromLlm = await GetHypothesesFromLlm(llmPrompt, cancellationToken);

        await SaveNewHypotheses(fromLlm, dto.ProjectId, cancellationToken);
    }

    public async Task<List<HypothesisDto>> GetAllHypotheses(
        TKey projectId,
        string? filter,
        CancellationToken cancellationToken)
    {
        var query = FilterByProject(projectId);

        if (!string.IsNullOrEmpty(filter))
        {
            // Matching ignores case, so "Approved" becomes "approved"; an unknown filter returns
            // the unfiltered project query. A hypothesis whose IsApproved is null matches neither
            // "approved" nor "rejected".
            query = filter.ToLower() switch
            {
                "approved" => query.Where(h => h.IsApproved.HasValue && h.IsApproved.Value),
                "rejected" => query.Where(h => h.IsApproved.HasValue && !h.IsApproved.Value),
                "ai" => query.Where(h => h.IsAI),
                "manual" => query.Where(h => !h.IsAI),
                _ => query
            };
        }

        // The projection runs in the database and leaves out the CreatedBy and LastModified audit
        // fields that GetHypothesisById returns.
        return await query
            .Select(h => new HypothesisDto
            {
                Id = h.Id,
                Title = h.Title,
                CreatedOn = h.CreatedOn,
                Justification = h.Justification,
                Recommendation = h.Recommendation,
                IsAI = h.IsAI,
                IsApproved = h.IsApproved
            })
            .ToListAsync(cancellationToken);
    }

    public async Task<HypothesisDto?> GetHypothesisById(
        Guid id,
        CancellationToken cancellationToken)
    {
        // The lookup is by key alone, so the id determines the row regardless of project.
        var hypothesis = await _dbContext.Set<TEntity>().FindAsync(id);

        if (hypothesis == null)
        {
            // The method throws instead of returning null, so callers of the nullable result never
            // actually receive null.
            throw new NotFoundException(string.Format(_localizer["HypothesisNotFound"], id));
        }

        return new HypothesisDto
        {
            Id = hypothesis.Id,
            Title = hypothesis.Title,
            Justification = hypothesis.Justification,
            Recommendation = hypothesis.Recommendation,
            IsAI = hypothesis.IsAI,
            IsApproved = hypothesis.IsApproved,
            LastModifiedBy = hypothesis.LastModifiedBy,
            CreatedOn = hypothesis.CreatedOn,
            CreatedBy = hypothesis.CreatedBy,
            LastModifiedOn = hypothesis.LastModifiedOn
        };
    }

    public async Task<HypothesisDto?> CreateHypothesis(
        CreateHypothesisDto<TKey> dto,
        UserDto userDto,
        CancellationToken cancellationToken)
    {
        // Mapster fills the new entity from the create DTO, and the clock then overwrites
        // CreatedOn.
        var hypothesis = _mapper.Map<TEntity>(dto);
        hypothesis.CreatedOn = _dateTimeProvider.UtcNow;

        _dbContext.Set<TEntity>().Add(hypothesis);

        await _dbContext.SaveChangesAsync(cancellationToken);

        // Id is read after SaveChangesAsync, so it carries the key assigned on save; IsAI is
        // reported as false rather than read from the entity.
        return new HypothesisDto
        {
            Id = hypothesis.Id,
            Title = hypothesis.Title,
            CreatedOn = hypothesis.CreatedOn,
            Justification = hypothesis.Justification,
            Recommendation = hypothesis.Recommendation,
            IsAI = false
        };
    }

    public async Task UpdateHypothesis(
        Guid id,
        UpdateHypothesisDto dto,
        UserDto userDto,
        CancellationToken cancellationToken)
    {
        var hypothesis = await _dbContext.Set<TEntity>().FindAsync(id);

        if (hypothesis == null)
        {
            throw new NotFoundException(string.Format(_localizer["HypothesisNotFound"], id));
        }

        // Every editable field is overwritten from the DTO, including IsAI and IsApproved, so a
        // caller must send the full current state, not just changed fields.
        hypothesis.Title = dto.Title;
        hypothesis.Justification = dto.Justification;
        hypothesis.Recommendation = dto.Recommendation;
        hypothesis.IsAI = dto.IsAI;
        hypothesis.IsApproved = dto.IsApproved;
        hypothesis.LastModifiedBy = userDto.Id;
        hypothesis.LastModifiedOn = _dateTimeProvider.UtcNow;

        // The entity is already tracked from FindAsync; Update marks all of its columns as
        // modified.
        _dbContext.Set<TEntity>().Update(hypothesis);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteHypothesis(
        Guid id,
        CancellationToken cancellationToken)
    {
        var hypothesis = await _dbContext.Set<TEntity>().FindAsync(id);

        if (hypothesis == null)
        {
            throw new NotFoundException(string.Format(_localizer["HypothesisNotFound"], id));
        }

        _dbContext.Set<TEntity>().Remove(hypothesis);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task ConfirmHypothesis(
        Guid id,
        CancellationToken cancellationToken)
    {
        var hypothesis = await _dbContext.Set<TEntity>()
            .FindAsync(id);

        if (hypothesis == null)
        {
            throw new NotFoundException(string.Format(_localizer["HypothesisNotFound"], id));
        }

        // The derived class decides which parts of the stored hypothesis go into the confirmation
        // prompt.
        var prompt = await CreateConfirmationPromptAsync(hypothesis, cancellationToken);

        var llmResponse = await GetHypothesisApprovalFromLlm(
            prompt,
            cancellationToken);

        // When the verdict is null, the hypothesis keeps its previous state, but it is still
        // passed to Update and saved below.
        if (llmResponse.IsApproved != null)
        {
            // Any verdict marks the hypothesis as AI-reviewed. For example, a response with
            // IsApproved false sets IsAI true and IsApproved false but keeps the old
            // Recommendation.
            hypothesis.IsAI = true;
            hypothesis.IsApproved = llmResponse.IsApproved.Value;
            hypothesis.LastModifiedOn = _dateTimeProvider.UtcNow;

            // The model's recommendation replaces the stored one only on approval.
            if (llmResponse.IsApproved.Value)
            {
                hypothesis.Recommendation = llmResponse.Recommendation;
            }
        }

        _dbContext.Set<TEntity>().Update(hypothesis);

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<HypothesisApprovalResponse> GetHypothesisApprovalFromLlm(
           LlmPrompt prompt,
           CancellationToken cancellationToken)
    {
        // A strict schema requires exactly IsApproved and Recommendation, with no other
        // properties, and these names match HypothesisApprovalResponse for deserialization.
        var schema = new
        {
            name = "hypothesis_approval",
            strict = true,
            schema = new
            {
                type = "object",
                properties = new
                {
                    IsApproved = new { type = "boolean" },
                    Recommendation = new { type = "string" }
                },
                required = new[] { "IsApproved", "Recommendation" },
                additionalProperties = false
            }
        };

        // The whole prompt object, indented, becomes the message text sent to the model.
        string json = Newtonsoft.Json.JsonConvert.SerializeObject(prompt, Newtonsoft.Json.Formatting.Indented);

        // Under default settings, System.Text.Json here and Newtonsoft in GetHypothesesFromLlm
        // both keep the anonymous members' names unchanged, so the two schemas have the same
        // shape.
        var normalized = System.Text.Json.JsonSerializer.Serialize(schema);

        var response = await _llmService.CompleteStructured<HypothesisApprovalResponse>(json, "", normalized, null, cancellationToken);

        // A null reply becomes a default response object, so ConfirmHypothesis always receives an
        // object to inspect.
        return response ?? new HypothesisApprovalResponse();
    }

    public async Task<List<HypothesisDto>> GetHypothesesFromLlm(
        LlmPrompt prompt,
        CancellationToken cancellationToken)
    {
        // The array is wrapped in an object with a required Hypotheses property, matching
        // HypothesesResponseDto; each item must contain exactly Title, Justification and
        // Recommendation.
        var schema = new
        {
            name = "hypotheses_generation",
            strict = true,
            schema = new
            {
                type = "object",
                properties = new
                {
                    Hypotheses = new
                    {
                        type = "array",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                Title = new { type = "string" },
                                Justification = new { type = "string" },
                                Recommendation = new { type = "string" }
                            },
                            required = new[] { "Title", "Justification", "Recommendation" },
                            additionalProperties = false
                        }
                    }
                },
                required = new[] { "Hypotheses" },
                additionalProperties = false
            }
        };

        string json = JsonConvert.SerializeObject(prompt, Formatting.Indented);

        var normalized = JsonConvert.SerializeObject(schema);

        var response = await _llmService.CompleteStructured<HypothesesResponseDto>(json, "", normalized, null, cancellationToken);

        // Both a null response and a null list become an empty list, so SaveNewHypotheses is never
        // handed null.
        return response?.Hypotheses ?? new List<HypothesisDto>();
    }
}

/// <summary>
/// Serialized as one JSON document that forms the model's input. Newtonsoft writes Context using
/// its runtime type, so the properties of a derived context appear in the prompt.
/// </summary>
public class LlmPrompt
{
    public string Language { get; set; }
    public BaseLlmContext Context { get; set; }
    public string Task { get; set; }
}

public abstract class BaseLlmContext
{
    /// <summary>
    /// Every context carries the earlier hypotheses, which puts them in front of the model
    /// alongside the derived context's own data.
    /// </summary>
    public List<PreviousHypothesisDto> PreviousHypotheses { get; set; }
}
