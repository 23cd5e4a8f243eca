using Mapster;
using WelveLia.Application.DTOs.ProcessModeling.MapConfiguration;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Constants.NotationElements;

namespace WelveLia.Mappings
{
    public class NotationElementsProfile : IRegister
    {
        public void Register(TypeAdapterConfig config)
        {
            // Flags, marker lists and IsBoundary come from static lookups keyed by Name, so
            // renaming an element changes them. A name found in no lookup gives false flags and
            // empty marker arrays. IsBoundary is true when Name is a BPMN boundary key or in the
            // UML boundary list. AvailableMarkers and DefaultMarkers get the same list. Template,
            // level setting and property template collections are reduced to their ids. MinWidth
            // and MinHeight are always 0, and DefaultText always true, whatever the source holds.
            config.NewConfig<NotationElement, NotationElementDTO>()
                .Map(dest => dest.Id, src => src.Id)
                .Map(dest => dest.Name, src => src.Name)
                .Map(dest => dest.DisplayName, src => src.DisplayName)
                .Map(dest => dest.IsActive, src => src.IsActive)
                .Map(dest => dest.Type, src => src.Type)
                .Map(dest => dest.SubType, src => src.SubType)
                .Map(dest => dest.NotationId, src => src.NotationId)
                .Map(dest => dest.CanHaveChildren, src => src.CanHaveChildren)
                .Map(dest => dest.canHaveInnerNodes, src => NotationsElements.CanHaveInnerNodes.Contains(src.Name))
                .Map(dest => dest.CanHaveBoundaryNodes, src => NotationsElements.CanHaveBoundaryNodes.Contains(src.Name))
                .Map(dest => dest.IsBoundary, src => BpmnElements.BoundaryNodes.ContainsKey(src.Name) || WelveLia.Shared.Constants.NotationElements.Uml.UmlComponentsElements.AllBoundaryElements.Contains(src.Name))
                .Map(dest => dest.CanAttachReference, src => NotationsElements.CanAttachReference.Contains(src.Name))
                .Map(dest => dest.NodeTemplates, src => src.NodeTemplates.Select(v => v.Id))
                .Map(dest => dest.AvailableMarkers, src => BpmnElements.ELEMENT_MARKERS.GetValueOrDefault(src.Name, Array.Empty<NotationElementMarkerType>()))
                .Map(dest => dest.DefaultMarkers, src => BpmnElements.ELEMENT_MARKERS.GetValueOrDefault(src.Name, Array.Empty<NotationElementMarkerType>()))
                .Map(dest => dest.DefaultText, src => true)
                .Map(dest => dest.LevelSettings, src => src.LevelSettings.Select(ls => ls.Id))
                .Map(dest => dest.PropertyTemplates, src => src.PropertyTemplates.Select(ls => ls.Id))
                .Map(dest => dest.Styles, src => new StylesDTO(src.Styles.Id, src.Styles.Width, src.Styles.Height, src.Styles.TextColor, src.Styles.FillColor, src.Styles.BorderColor, src.Styles.BorderType, src.Styles.BorderDashed, src.Styles.FontSize, src.Styles.FontBold, src.Styles.FontItalic, src.Styles.FontUnderline, src.Styles.FontStrikethrough))
                .Map(dest => dest.MinWidth, src => 0)
                .Map(dest => dest.MinHeight, src => 0);
        }
    }

}
