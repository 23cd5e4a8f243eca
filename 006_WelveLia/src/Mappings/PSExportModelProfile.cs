/*
 * Registers two-way Mapster maps between notation configuration entities and their export schema
 * types, matching members by name except for the element collection.
 */
using Mapster;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.PmmCore.Schema;

namespace WelveLia.Mappings
{
    public class PSExportModelProfile : IRegister
    {
        public void Register(TypeAdapterConfig config)
        {
            config.NewConfig<Notation, ExportNotation>()
                .Map(dest => dest.Elements, src => src.NotationElements)
                .TwoWays();

            config.NewConfig<PropertyTemplate, ExportPropertyTemplate>().TwoWays();
            config.NewConfig<NotationElement, ExportNotationElement>().TwoWays();
        }
    }
}
