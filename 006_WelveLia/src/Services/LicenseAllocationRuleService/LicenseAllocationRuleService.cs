/*
 * Reads and changes license allocation rules through the database context, mapping entities to
 * DTOs and back. Create and update first run the passed validator and then check that no other
 * rule has the name. Create and delete also check that the acting user exists. Only after these
 * checks is the entity added or loaded, changed and saved. A rule id that is not found raises a
 * not-found error with a localized message, and an unknown user raises access denied.
 */
using FluentValidation;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Application.Exceptions;
using WelveLia.Application.Exceptions.Concrete;
using WelveLia.Common.Extensions;
using WelveLia.Common.Interfaces;
using WelveLia.Extensions;
using WelveLia.Domain.Core.Licensing.Entity;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Shared.Models;
using WelveLia.ViewModels.License;

namespace WelveLia.Services.LicenseAllocationRuleService;

public class LicenseAllocationRuleService : ILicenseAllocationRuleService, IScopedService
{
    private readonly PSDatabaseContext _dbContext;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<LicenseAllocationRuleService> _logger;
    private readonly IStringLocalizer<SharedResource> _localizer;
    
    public LicenseAllocationRuleService(PSDatabaseContext dbContext, IStringLocalizer<SharedResource> localizer, UserManager<ApplicationUser> userManager, ILogger<LicenseAllocationRuleService> logger)
    {
        _dbContext = dbContext;
        _localizer = localizer;
        _userManager = userManager;
        _logger = logger;
    }

    /// <summary>
    /// Rules come back newest first by creation date and are projected into DTOs inside the query
    /// itself.
    /// </summary>
    public async Task<IReadOnlyCollection<LicenseAllocationRuleGetDto>> GetList(CancellationToken cancellationToken = default)
    {
        var rules = await _dbContext.LicenseAllocationRules
            .OrderByDescending(p => p.DateCreated)
            .Select(p => new LicenseAllocationRuleGetDto(
                p.Id, p.Name, p.Description, p.Enable, p.UserFilters, p.LicenseTypes))
            .ToArrayAsync(cancellationToken);

        return rules;
    }

    /// <summary>
    /// The DTO built here has no id, which is the same shape that Create and Update accept.
    /// </summary>
    public async Task<LicenseAllocationRuleDto> GetById(Guid id, CancellationToken cancellationToken = default)
    {
        var rule = await _dbContext.LicenseAllocationRules
            .FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
            ?? throw new NotFoundException(_localizer["LicenseAllocationRuleNotFound"]);

        return new LicenseAllocationRuleDto(rule.Name, rule.Description, rule.Enable, rule.UserFilters, rule.LicenseTypes);
    }

    public async Task<Guid> Create(string userId, LicenseAllocationRuleDto dto, LicenseAllocationRuleDtoValidator validator, CancellationToken cancellationToken = default)
    {
        // Validation runs before any database access, so invalid input never triggers a user
        // lookup or a name lookup.
        validator.ThrowIfInvalid(dto);
        
        await EnsureUserIsExists(userId);
        // A null id excludes no rule, because a Guid is never equal to null, so any existing rule
        // with this name blocks creation.
        await EnsureUniqueName(null, dto.Name, cancellationToken);
        
        var rule = new LicenseAllocationRule
        {
            Name = dto.Name,
            Description = dto.Description,
            Enable = dto.Enable,
            UserFilters = dto.UserFilters.ToList(),
            LicenseTypes = dto.LicenseTypes,
            CreateUserId = userId
        };
        _dbContext.Add(rule);
        await _dbContext.SaveChangesAsync(cancellationToken);
        return rule.Id;
    }

    public async Task Update(Guid id, LicenseAllocationRuleDto dto, LicenseAllocationRuleDtoValidator validator, CancellationToken cancellationToken = default)
    {
        validator.ThrowIfInvalid(dto);
        
        // Passing the id leaves this rule out of the check, so saving it under its unchanged name
        // passes. The check runs before the rule is loaded, so a duplicate name is reported even
        // when the id is unknown.
        await EnsureUniqueName(id, dto.Name, cancellationToken);
        
        var rule = await _dbContext.LicenseAllocationRules.FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
                   ?? throw new NotFoundException(_localizer["LicenseAllocationRuleNotFound"]);
        
        rule.Name = dto.Name;
        rule.Description = dto.Description;
        rule.Enable = dto.Enable;
        rule.UserFilters = dto.UserFilters.ToList();
        rule.LicenseTypes = dto.LicenseTypes;
        
        // The rule was loaded through this context, so no Add call is needed before saving the
        // assignments above.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task Delete(string userId, Guid id, CancellationToken cancellationToken = default)
    {
        await EnsureUserIsExists(userId);
        
        var rule = await _dbContext.LicenseAllocationRules.FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
                   ?? throw new NotFoundException(_localizer["LicenseAllocationRuleNotFound"]);
        
        // The method calls the entity's MarkDelete with the user id instead of removing the rule
        // from the set, and then saves.
        rule.MarkDelete(userId);
        
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Only the enable flag changes here, and no validation or user check runs.
    /// </summary>
    public async Task ChangeStatus(Guid id, LicenseAllocationChangeStatusDto dto, CancellationToken cancellationToken = default)
    {
        var rule = await _dbContext.LicenseAllocationRules.FirstOrDefaultAsync(p => p.Id == id, cancellationToken)
                   ?? throw new NotFoundException(_localizer["LicenseAllocationRuleNotFound"]);
        
        rule.Enable = dto.Enable;
        
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
    /// <summary>
    /// A blank name skips the lookup and is left to the validator. Otherwise, a rule with a
    /// different id and the same name raises a business validation error. For example, giving rule
    /// A the name of rule B fails, while saving A under its own name passes.
    /// </summary>
    private async Task EnsureUniqueName(Guid? id, string name, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        var exists = await _dbContext.LicenseAllocationRules.AnyAsync(p =>p.Id != id &&  p.Name == name, cancellationToken);
        if (exists)
        {
            throw new BusinessValidationException(_localizer["NameAlreadyExist"]);
        }
    }
    /// <summary>
    /// Only existence matters: the found user is discarded, and a null result becomes access
    /// denied.
    /// </summary>
    private async Task EnsureUserIsExists(string userId)
    {
        var user = await _userManager.FindByIdAsync(userId)
                   ?? throw new AccessDeniedException();
    }
}
