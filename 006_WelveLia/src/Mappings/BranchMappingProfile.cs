/*
 * Converts between the BranchInfo value object and the BranchInfoEntity persistence type in both
 * directions, with each direction listing its members explicitly. Only the entity-to-value-object
 * direction fills MapLevel.
 */
using Mapster;
using WelveLia.Domain.ProcessModeling.Events;
using WelveLia.Domain.ProcessModeling.ValueObjects;

namespace WelveLia.Mappings;

public class BranchMappingProfile : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        config.NewConfig<BranchInfo, BranchInfoEntity>()
            .Map(dest => dest.Id, src => src.Id)
            .Map(dest => dest.Path, src => src.Path)
            .Map(dest => dest.MapId, src => src.MapId)
            .Map(dest => dest.ForkedAtVersion, src => src.ForkedAtVersion)
            .Map(dest => dest.CreatedAt, src => src.CreatedAt)
            .Map(dest => dest.Variant, src => src.Variant);

        // MapLevel comes from the related Map's Level cast to int, and it falls back to 0 when Map
        // is null, for example when the relation was not loaded.
        config.NewConfig<BranchInfoEntity, BranchInfo>()
            .Map(dest => dest.Id, src => src.Id)
            .Map(dest => dest.Path, src => src.Path)
            .Map(dest => dest.MapId, src => src.MapId)
            .Map(dest => dest.MapLevel, src => src.Map != null ? (int)src.Map.Level : 0)
            .Map(dest => dest.ForkedAtVersion, src => src.ForkedAtVersion)
            .Map(dest => dest.CreatedAt, src => src.CreatedAt)
            .Map(dest => dest.Variant, src => src.Variant);
    }
}
