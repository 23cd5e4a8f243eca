/*
 * Stores and restores the display style of a notation connector, keyed by connector id, through
 * the EF Core context. UpdateStyles loads the tracked style row, overwrites it from the DTO and
 * saves it. ResetStyles reads the connector's notation name and connection type, builds defaults
 * from DefaultStylesHelper, saves them for the same connector and returns them as a DTO.
 */
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Application.Exceptions;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;

namespace WelveLia.Services.MapConfiguration;

public class NotationConnectorService : INotationConnectorService, IScopedService
{
    private readonly PSDatabaseContext _dbContext;

    public NotationConnectorService(PSDatabaseContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task UpdateStyles(Guid connectorId, NotationConnectorStyleDto dto, CancellationToken cancellationToken = default)
    {
        // Throws NotFoundException when no style row exists for the id.
        var entity = await _dbContext.NotationConnectorStyles
            .FirstOrDefaultAsync(p => p.NotationConnectorId == connectorId, cancellationToken)
            ?? throw new NotFoundException("Notation connector not found");

        // Every field is assigned unconditionally, so callers must send the full style, not only
        // the changed values.
        entity.LineColor = dto.LineColor;
        entity.FontColor = dto.FontColor;
        entity.FontSize = dto.FontSize;
        entity.FontBold = dto.FontBold;
        entity.FontItalic = dto.FontItalic;
        entity.FontUnderline = dto.FontUnderline;
        entity.FontStrikethrough = dto.FontStrikethrough;
        entity.LabelBorderVisible = dto.LabelBorderVisible;
        entity.LabelBorderColor = dto.LabelBorderColor;
        entity.LabelBackgroundColor = dto.LabelBackgroundColor;
        entity.EdgeType = dto.EdgeType;

        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<NotationConnectorStyleDto> ResetStyles(Guid connectorId, CancellationToken cancellationToken = default)
    {
        // The projection to an anonymous type loads no style entity into the change tracker, so
        // only the two lookup values come back.
        var connector = await _dbContext.NotationConnectorStyles
            .Where(p => p.NotationConnectorId == connectorId)
            .Select(p => new { NotationName = p.NotationConnector.Notation.Name, ConnectorType = p.NotationConnector.ConnectionType })
            .FirstOrDefaultAsync(cancellationToken)
            ?? throw new NotFoundException("Notation connector not found");

        var defaults = DefaultStylesHelper.GetNotationConnectorStyles(connector.NotationName, connector.ConnectorType);
        // The defaults object is built fresh, so it must be pointed at this connector before it is
        // attached.
        defaults.NotationConnectorId = connectorId;

        _dbContext.Update(defaults);
        await _dbContext.SaveChangesAsync(cancellationToken);

        // The arguments are positional and must follow the DTO constructor's parameter order.
        return new NotationConnectorStyleDto(
            defaults.LineColor, defaults.FontColor, defaults.FontSize, defaults.FontBold,
            defaults.FontItalic, defaults.FontUnderline, defaults.FontStrikethrough,
            defaults.LabelBorderVisible, defaults.LabelBorderColor, defaults.LabelBackgroundColor,
            defaults.EdgeType);
    }
}
