/*
 * Reads notation connectors from the database, optionally filtered by a caller-supplied predicate,
 * and turns each one into a DTO carrying its style and property template ids. Filtering, ordering
 * and projection run in the query. After the rows are loaded, each connector's stored style is
 * compared with the default style for its notation name and connection type, and the result is
 * passed to the DTO.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Common.Interfaces;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Helpers;
using WelveLia.Services.Interfaces;
using WelveLia.Shared.Enums;

namespace WelveLia.Services.MapConfiguration;

public partial class DisplaySettingsService : IDisplaySettingsService, IScopedService
{
	public async Task<IReadOnlyCollection<NotationConnectorDto>> GetConnectorsAsync(Expression<Func<NotationConnector, bool>>? predicate = null, CancellationToken cancellationToken = default)
	{
		IQueryable<NotationConnector> query = _dbContext.NotationConnectors.AsQueryable();

		// A null predicate leaves the query unfiltered, so every connector is returned.
		if (predicate is not null)
			query = query.Where(predicate);

		// Rows are sorted by Order and only the listed fields and the notation name are selected,
		// instead of whole entities.
		var connectors = await query.OrderBy(p => p.Order)
			.Select(p => new
			{
				p.Id,
				p.NotationId,
				NotationName = p.Notation.Name,
				p.ConnectionType,
				p.Title,
				p.Order,
				Style = new NotationConnectorStyleDto(
					p.Style.LineColor,
					p.Style.FontColor,
					p.Style.FontSize,
					p.Style.FontBold,
					p.Style.FontItalic,
					p.Style.FontUnderline,
					p.Style.FontStrikethrough,
					p.Style.LabelBorderVisible,
					p.Style.LabelBorderColor,
					p.Style.LabelBackgroundColor,
					p.Style.EdgeType
				),
				PropertyTemplateIds = p.PropertyTemplates.Select(pt => pt.Id)
			})
			.ToArrayAsync(cancellationToken);

		// The capacity is set to the row count, so the list never needs to resize.
		var result = new List<NotationConnectorDto>(connectors.Length);

		foreach (var item in connectors)
		{
			var defaultStyles = DefaultStylesHelper.GetNotationConnectorStyles(item.NotationName, item.ConnectionType);

			// The defaults are copied into the same DTO type so the equality check below compares
			// values of one type.
			var defaultConnectorStyle = new NotationConnectorStyleDto(
				 defaultStyles.LineColor,
				 defaultStyles.FontColor,
				 defaultStyles.FontSize,
				 defaultStyles.FontBold,
				 defaultStyles.FontItalic,
				 defaultStyles.FontUnderline,
				 defaultStyles.FontStrikethrough,
				 defaultStyles.LabelBorderVisible,
				 defaultStyles.LabelBorderColor,
				 defaultStyles.LabelBackgroundColor,
				 defaultStyles.EdgeType
				 );

			// The boolean argument is the outcome of comparing the default style with the stored
			// style using ==.
			result.Add(new NotationConnectorDto(
				item.Id,
				item.NotationId,
				item.NotationName,
				item.Title,
				item.Order,
				item.ConnectionType,
				defaultConnectorStyle == item.Style,
				item.Style,
				item.PropertyTemplateIds
			));
		}

		return result;
	}
}
