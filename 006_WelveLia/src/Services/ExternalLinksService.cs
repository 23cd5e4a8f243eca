using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using WelveLia.Application.Common.Interfaces;
using WelveLia.Application.Exceptions;
using WelveLia.Domain.Core.ExternalLinks;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.InputModels.ExternalLinks;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Identity;
using WelveLia.ViewModels.ExternalLinks;

namespace WelveLia.Services;

/// <summary>
/// Links that open a map without a user session: each carries a ticket (a ticket-user token that
/// expires with the link's date limit), which TicketUserAttribute checks against the stored link.
/// </summary>
public class ExternalLinksService(PSDatabaseContext db, IJwtSecurityTokenService tokens, ICurrentUser currentUser,
    IStringLocalizer<SharedResource> localizer) : IExternalLinksService
{
    public async Task<Guid> Create(CreateExternalLinkRequest request)
    {
        var link = new ExternalLink
        {
            Id = Guid.NewGuid(),
            Name = request.Name,
            OwnerId = currentUser.GetUserId().ToString(),
            ProcessId = request.ProcessId,
            IsEnabled = true,
        };
        await Apply(link, request.Name, request.IsAuthNeeded, request.IsDateLimited, request.DateLimit, request.ProcessId);
        db.ExternalLinks.Add(link);
        await db.SaveChangesAsync();
        return link.Id;
    }

    public async Task ChangeIsEnabledLink(Guid id)
    {
        var link = await Find(id);
        link.IsEnabled = !link.IsEnabled;
        await db.SaveChangesAsync();
    }

    public async Task<ExternalLink> GetById(Guid id) => (await db.ExternalLinks.FirstOrDefaultAsync(l => l.Id == id))!;

    public async Task<(ExternalLink[] Links, int TotalRowsCount)> GetAll(ExternalLinksPaginator paginator)
    {
        var query = db.ExternalLinks.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(paginator.SearchText))
            query = query.Where(l => l.Name != null && EF.Functions.ILike(l.Name, $"%{paginator.SearchText}%"));
        var total = await query.CountAsync();
        var desc = string.Equals(paginator.SortDirection, "desc", StringComparison.OrdinalIgnoreCase);
        query = string.IsNullOrEmpty(paginator.SortColumn)
            ? query.OrderBy(l => l.Name)
            : desc ? query.OrderByDescending(l => EF.Property<object>(l, paginator.SortColumn))
                   : query.OrderBy(l => EF.Property<object>(l, paginator.SortColumn));
        if (paginator.Pager.CountOnPage > 0)
            query = query.Skip(paginator.Pager.Skip).Take(paginator.Pager.Take);
        return (await query.ToArrayAsync(), total);
    }

    public async Task Update(UpdateExternalLinkRequest request)
    {
        var link = await Find(request.Id);
        await Apply(link, request.Name, request.IsAuthNeeded, request.IsDateLimited, request.DateLimit, request.ProcessId);
        await db.SaveChangesAsync();
    }

    public async Task Delete(Guid id)
    {
        db.ExternalLinks.Remove(await Find(id));
        await db.SaveChangesAsync();
    }

    private async Task<ExternalLink> Find(Guid id) =>
        await db.ExternalLinks.FirstOrDefaultAsync(l => l.Id == id) ?? throw new NotFoundException(localizer["NotFound"]);

    // A new ticket each time, so a changed date limit takes effect in the token too.
    private async Task Apply(ExternalLink link, string name, bool isAuthNeeded, bool isDateLimited, DateTime? dateLimit, Guid processId)
    {
        link.Name = name;
        link.IsAuthNeeded = isAuthNeeded;
        link.IsDateLimited = isDateLimited;
        link.DateLimit = isDateLimited ? dateLimit : null;
        link.ProcessId = processId;
        link.Ticket = await tokens.GetTicketAsync(link.DateLimit ?? DateTime.MaxValue);
    }
}
