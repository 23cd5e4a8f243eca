using WelveLia.Shared.Constants;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.Catalogs;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.FileEntity;
using WelveLia.Shared.DTOs.ProcessModeling.Properties.OrgStructure;
using WelveLia.Shared.Enums;
using System.Text.Json.Serialization;

namespace WelveLia.Application.DTOs.ProcessModeling.Map
{
    /// <summary>
    /// Provides information carried by an EventStore event mapped to a domain event. This is used to retrieve information carried by the domain event within a context of an activity/session along with its delivery timestamp into the ViewModel.
    /// </summary>
    /// <param name="EventAction"></param>
    /// <param name="EventSubject"></param>
    public record MapActivityHistoryDomainEventInfoDto(MapActivityDomainEventAction EventAction, MapActivityEventSubject EventSubject)
    {
        /// <summary>
        /// Provides an action carried by the domain event. The action provides meaning to the contextual information such as a notation element or property. It indicates what happend to the element or property within the domain event. Serializied using the JSONStringEnumConverter to serialize the enum value as a string, which improves readability and provides better context when desrializing the JSON object result.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public MapActivityDomainEventAction EventAction { get; init; } = EventAction;

        /// <summary>
        /// Provides a subject carried by the domain event. The subject provides with relevant information about it: alterated node, added connector, changed map property, etc. Serializied using the JSONStringEnumConverter to serialize the enum value as a string, which improves readability and provides better context when desrializing the JSON object result.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public MapActivityEventSubject EventSubject { get; init; } = EventSubject;

        /// <summary>
        /// Provides the title of a map that the node originated from within the scope the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? MapTitle;

        /// <summary>
        /// Provides the notation of a map that the node originated from within the scope the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? MapNotation;

        /// <summary>
        /// Provides the level of a map that the node originated from within the scope the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public byte? MapLevel;

        /// <summary>
        /// Provides the delegate map identifier an expanded subprocess node within the scope of the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? LinkingMapId = Guid.Empty;

        /// <summary>
        /// Provides the referencing map identifier of a node within the scope of the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? ReferencingMapId = Guid.Empty;

        /// <summary>
        /// Provides the unique identifier of a notation element's callout within the scope the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? CalloutId { get; init; }

        /// <summary>
        /// Provides the text content of a notation element's callout within the opened domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? CalloutValue { get; init; }

        // NODE DATA OBJECT ---

        /// <summary>
        /// Provides the unique identifier of a node within the scope the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? NodeId { get; init; }

        /// <summary>
        /// Provides a TypeScript name of a node kind within the scope the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? NodeType { get; init; }

        /// <summary>
        /// Provides a node's name within the scope the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? NodeLabel { get; init; }

        /// <summary>
        /// Provides a node's marker within the scope the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public NotationElementMarkerType? NodeMarker { get; init; }

        // CONNECTOR DATA OBJECT ---

        /// <summary>
        /// Provides the unique identifier of a connector within the scope the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? ConnectorId { get; init; }

        /// <summary>
        /// Provides a connector's label within the scope the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ConnectorLabel { get; init; }

        /// <summary>
        /// Provides a connection type of a connector within the scope the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ConnectionType? ConnectionType { get; init; }
        
        /// <summary>
        /// Provides a property correlation value if exists held by a connector within the scope of the domain event. The property holds additional information as it relates to the connection it belongs to.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ConnectorPropertyValue { get; init; }

        // PROPERTY DATA OBJECT ---

        /// <summary>
        /// Provides the unique identifier of a property template linked to the domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? PropertyTemplateId { get; init; }

        /// <summary>
        /// Provides the unique identifier of a property within the scope the opened domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? PropertyId { get; init; }

        /// <summary>
        /// Provides a principal value of a property attached to a notation element, map or a connector within the scope of the opened domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PropertyValue;

        /// <summary>
        /// Provides an additional value of a property attached to a notation element, map or a connector within the scope of the opened domain event.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? PropertyAdditionalValue;

        /// <summary>
        /// Provides a list of property values with catalog references.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<CatalogPropertyDto>? PropertyCatalogRowValues;

        /// <summary>
        /// Provides a list of property values with org structure references.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<OrgStructurePropertyDto>? PropertyOrgStructValues;

        /// <summary>
        /// Provides a list of attached files.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<FileEntityViewModel>? PropertyFileEntities;

        /// <summary>
        /// Deconstructs the the EventAction and EventSubject.
        /// </summary>
        /// <param name="EventAction"></param>
        /// <param name="EventSubject"></param>
        public void Deconstruct(out MapActivityDomainEventAction EventAction, out MapActivityEventSubject EventSubject)
        {
            // The out parameters share their names with the properties, so this. is what reads the
            // property. Without it the line would read the unassigned out parameter, which does
            // not compile. The values come from the current properties, not from the constructor
            // arguments. An instance made by a with expression that changes EventAction therefore
            // deconstructs to the new action. Only the action and the subject are returned. Map,
            // callout, node, connector and property details have to be read from their own
            // members.
            EventAction = this.EventAction;
            // The out parameters come in the same order as the primary constructor, action then
            // subject. So var (action, subject) = info gives back the pair the record was built
            // with. This method has the same signature as the Deconstruct a positional record
            // would generate, so it takes the place of that one rather than adding an overload.
            // Both out parameters must be set before returning. Both enums are non-nullable, so
            // deconstruction never yields null, even when every optional detail is absent and
            // dropped from the JSON.
            EventSubject = this.EventSubject;
        }
    }
}
