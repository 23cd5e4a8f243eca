/*
 * Carries one notation connector as an immutable positional record, passing Id and Title to the
 * IdTitleDto<Guid> base constructor.
 */
using WelveLia.Shared.Enums;
using WelveLia.Shared.Models;

namespace WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;

public record NotationConnectorDto(
    Guid Id, int NotationId, string NotationName, string Title, uint Order, ConnectionType ConnectionType,
    bool IsDefaultStyles, NotationConnectorStyleDto Style, IEnumerable<int> PropertyTemplates) : IdTitleDto<Guid>(Id, Title);
