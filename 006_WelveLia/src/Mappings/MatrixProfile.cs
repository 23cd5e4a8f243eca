using Mapster;
using WelveLia.Application.DTOs.Matrix;
using WelveLia.Domain.ProcessModeling.Entities.Matrix;
using WelveLia.Domain.ProcessModeling.Enums;

namespace WelveLia.Mappings;

/// <summary>
/// Mapster rules between matrix entities and their DTOs:
/// - Matrix → MatrixDto: 6 FK fields become 3 nullable axis objects
/// - MatrixWriteDto → Matrix: Row/Column/Cell axes are flattened into the 6 FK fields
/// </summary>
public class MatrixProfile : IRegister
{
    /// <summary>
    /// NewConfig replaces any earlier settings for the same type pair, so registering one of these
    /// pairs elsewhere would override or be overridden by these rules.
    /// </summary>
    public void Register(TypeAdapterConfig config)
    {
        // Matrix → read DTO
        config.NewConfig<Matrix, MatrixListItemDto>();

        // Matrix → detail DTO: 6 FK fields ↔ 3 nullable axis objects
        config.NewConfig<Matrix, MatrixDto>()
            .Map(dest => dest.Row,
                 src => MapAxis(src.RowPropertyTemplateId, src.RowSystemProperty))
            .Map(dest => dest.Column,
                 src => MapAxis(src.ColumnPropertyTemplateId, src.ColumnSystemProperty))
            .Map(dest => dest.Cell,
                 src => MapAxis(src.CellPropertyTemplateId, src.CellSystemProperty));

        // MatrixAdditionalProperty → axis DTO
        config.NewConfig<MatrixAdditionalProperty, MatrixAxisDto>();

        // Write DTO → Matrix: axis objects are flattened into the FK fields;
        // a missing Row axis clears both Row fields.
        config.NewConfig<MatrixWriteDto, Matrix>()
            .Map(dest => dest.RowPropertyTemplateId,
                 src => src.Row == null ? (int?)null : src.Row.PropertyTemplateId)
            .Map(dest => dest.RowSystemProperty,
                 src => src.Row == null ? (SystemPropertyKind?)null : src.Row.SystemProperty)
            .Map(dest => dest.ColumnPropertyTemplateId,
                 src => src.Column.PropertyTemplateId)
            .Map(dest => dest.ColumnSystemProperty,
                 src => src.Column.SystemProperty)
            .Map(dest => dest.CellPropertyTemplateId,
                 src => src.Cell.PropertyTemplateId)
            .Map(dest => dest.CellSystemProperty,
                 src => src.Cell.SystemProperty);

        // Axis write DTO → additional property
        config.NewConfig<MatrixAxisWriteDto, MatrixAdditionalProperty>();

        // Grid-only DTOs
        config.NewConfig<MatrixAdditionalValue, MatrixAdditionalValueDto>();
        // These have no custom rules, so members are matched by name; a member renamed on one side
        // is left at its default instead of being copied.
        config.NewConfig<MatrixCellBlock, MatrixCellBlockDto>();
        config.NewConfig<MatrixCell, MatrixCellDto>();
        config.NewConfig<MatrixGrid, MatrixGridDto>();
    }

    /// <summary>
    /// Returns null only when both keys are null, so an unused axis reads as absent rather than
    /// empty; (7, null) yields an axis with template 7 and no system property.
    /// </summary>
    private static MatrixAxisDto? MapAxis(int? propertyTemplateId, SystemPropertyKind? systemProperty)
        => propertyTemplateId is null && systemProperty is null
            ? null
            : new MatrixAxisDto
            {
                PropertyTemplateId = propertyTemplateId,
                SystemProperty = systemProperty
            };
}
