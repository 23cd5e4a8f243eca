/*
 * Reconciles the stored notation catalog with the notation definitions from the static rules
 * service and the `Constants.Notations` tables. `InitializeAsync` loads the following: level
 * settings 1 to 4, the default property templates, the matching notations with their connectors,
 * and those notations' existing elements. For each notation defined in code, it reuses or builds a
 * `Notation` and then calls three helpers in a fixed order: element reconciliation, connector
 * creation, and connector property binding. All helpers stage changes on the shared `Db` context,
 * and one `SaveChangesAsync` at the end writes everything. Notation names are matched ignoring
 * case; element names are matched exactly.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Helpers;
using WelveLia.Infrastructure.Persistence.Context;
using WelveLia.Services.Interfaces;
using WelveLia.Shared;
using Constants = WelveLia.Shared.Constants;

namespace WelveLia.Infrastructure.Persistence.Initialization.InitialCatalog;

public class NotationSeeder : CustomSeeder, ICustomSeeder
{
    public NotationSeeder(
        ILogger<NotationSeeder> logger,
        PSDatabaseContext dbContext,
        IServiceProvider serviceProvider,
        ISystemStaticRulesService staticRulesService,
        IStringLocalizer<SharedResource> localizerShared)
        : base(logger, dbContext, serviceProvider, staticRulesService, localizerShared)
    {
        Priority = 100;
    }

    public override async Task InitializeAsync(PSDatabaseContext dbContext, CancellationToken cancellationToken)
    {
        // `Db` must be set before the helpers run, because `AddOrUpdateNotation` stages its
        // inserts and updates on it, and the same context is saved at the end.
        Db = dbContext;

        // Load current active levels, property templates, and notations from DB
        var currentLevelSettings = await Db.LevelSettings.Where(x => x.LevelNumber > 0 && x.LevelNumber < 5).ToListAsync(cancellationToken);
        // Only templates with `DefaultProperty` set are loaded, so element properties and
        // connector bindings can only draw from this list.
        var currentPropertyTemplates = await Db.PropertyTemplates.Where(x => x.DefaultProperty).ToListAsync(cancellationToken);
        var currentNotationsLower = StaticRulesService.GetNotations().Select(v => v.ToLower()).ToHashSet();
        var notations = await Db.Notations
            .Where(x => currentNotationsLower.Contains(x.Name.ToLower()))
            .Include(p => p.NotationConnectors)
            .ThenInclude(p => p.PropertyTemplates)
            .Include(p => p.NotationConnectors)
            .ThenInclude(p => p.Style)
            .ToListAsync(cancellationToken);
        // Notations built new in this run have no stored id, so none of the elements loaded below
        // belong to them.
        var notationIds = notations.Select(x => x.Id).ToHashSet();

        // Load all existing notation elements and their node templates for these notations
        var currentNotationElements = await Db.NotationElements
           .Where(v => notationIds.Contains(v.NotationId ?? 0))
           .Include(x => x.NodeTemplates)
           .ThenInclude(x => x.PropertyTemplates)
           .Include(x => x.NodeTemplates)
           .ThenInclude(x => x.Level)
           .Include(x => x.Styles)
           .Include(x => x.LevelSettings)
           .Include(x => x.PropertyTemplates)
           .ToArrayAsync(cancellationToken);

        // foreach over each notation in code
        var allNotations = StaticRulesService.GetNotations();
        foreach (var notation in allNotations)
        {
            string notationName = Constants.Notations.GetName(notation);
            // An existing notation is matched ignoring case. Otherwise a new active `Notation` is
            // built, and it receives the loaded levels only if its name is active by default; if
            // not, it gets an empty level list.
            var currentNotation = notations.FirstOrDefault(x => x.Name.ToLower() == notation.ToLower()) ??
                                  new Notation
                                  {
                                      Name = notationName,
                                      IsActive = true,
                                      LevelSettings = Constants.Notations.IsActiveByDefault(notationName) ? currentLevelSettings : []
                                  };

            // The stored name is replaced by the canonical name from `GetName`. Later lookups in
            // the helpers lowercase this name.
            if (notationName != currentNotation.Name)
            {
                currentNotation.Name = notationName;
            }

            // Avoid multiple enumeration: materialize elementByName once per notation
            var elementByName = currentNotationElements.Where(v => v.NotationId == currentNotation.Id)
                .ToDictionary(x => x.Name, x => x);

            // Elements are reconciled first and binding runs last, so connectors added by
            // `AddNotationConnectorsIfNotExists` in this same pass also receive their system
            // properties.
            AddOrUpdateNotation(notation, currentNotation, currentLevelSettings, currentPropertyTemplates, elementByName);
            AddNotationConnectorsIfNotExists(currentNotation);
            BindPropertyTemplatesToConnectors(currentNotation, currentPropertyTemplates);
        }

        await dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Adds one connector for each (title, order, type) entry listed under the lowercased notation
    /// name, unless a connector with the same title and type already exists. The order of existing
    /// connectors is not updated, and a notation with no entry is left untouched.
    /// </summary>
    private static void AddNotationConnectorsIfNotExists(Notation notationWithConnectors)
    {
        string notationName = notationWithConnectors.Name.ToLower();

        if (!Constants.Notations.Connectors.TryGetValue(notationName, out var defaultConnectors)) return;

        foreach (var (title, order, type) in defaultConnectors)
        {
            bool exists = notationWithConnectors.NotationConnectors
                .Any(c => c.Title == title && c.ConnectionType == type);

            if (!exists)
            {
                // The new connector's style comes from `DefaultStylesHelper`, based on the
                // notation name and the connection type.
                notationWithConnectors.NotationConnectors.Add(new NotationConnector
                {
                    Title = title,
                    Order = order,
                    ConnectionType = type,
                    Style = DefaultStylesHelper.GetNotationConnectorStyles(notationName, type)
                });
            }
        }
    }

    // Binds the default system property templates to the connectors of a specific notation
    private static void BindPropertyTemplatesToConnectors(Notation notation, List<PropertyTemplate> propertyTemplates)
    {
        // The map goes from connection type to expected property names. An empty map means there
        // is nothing to bind for this notation.
        var connectorPropertyMap = Constants.Notations.GetDefaultConnectorProperties(notation.Name.ToLower());
        if (connectorPropertyMap.Count == 0)
        {
            return;
        }

        // `ToDictionary` throws if two system templates in the list share a name.
        var systemPropertiesByName = propertyTemplates
            .Where(pt => pt.IsSystem)
            .ToDictionary(pt => pt.Name);

        foreach (var connector in notation.NotationConnectors)
        {
            // Connectors whose type has no entry are skipped, as are expected names with no
            // matching system template.
            if (!connectorPropertyMap.TryGetValue(connector.ConnectionType, out var expectedPropertyNames))
            {
                continue;
            }

            foreach (var propName in expectedPropertyNames)
            {
                if (!systemPropertiesByName.TryGetValue(propName, out var propTemplate))
                {
                    continue;
                }
                // The check is by name only, so any bound template with that name counts as
                // already bound.
                bool alreadyBound = connector.PropertyTemplates.Any(pt => pt.Name == propName);

                if (!alreadyBound)
                {
                    connector.PropertyTemplates.Add(propTemplate);
                }
            }
        }
    }

    /// <summary>
    /// Handles each element name defined for the notation in one of two ways. A missing element
    /// gets a new `NotationElement` with one node template per level. An existing element has its
    /// metadata refreshed and gets node templates for any of its levels that lack one. Nothing is
    /// saved here; all changes are staged on `Db`.
    /// </summary>
    private void AddOrUpdateNotation(
        string notationName,
        Notation notation,
        List<LevelSetting> levels,
        List<PropertyTemplate> propertyTemplates,
        Dictionary<string, NotationElement> elements)
    {
        var existingElements = new List<NotationElement>();
        var notationElementsToAdd = new List<NotationElement>();
        var nodeTemplatesToAdd = new List<NodeTemplate>();

        var elementsCanHaveChilds = Constants.Notations.GetElementsCanHaveChilds(notationName);
        var elementsDisplayNamesAsDic = Constants.Notations.GetElementDisplayNames(notationName);
        var elementsAsEnumerableString = Constants.Notations.GetElements(notationName);
        var defaultPropertiesAsDic = Constants.Notations.GetDefaultProperties(notationName);

        foreach (var element in elementsAsEnumerableString)
        {
            var nodeTemplates = new List<NodeTemplate>();
            var propertyTemplateForElement = new List<PropertyTemplate>();

            // Example: if the defaults list ["A","B"] for an element and only A is among the
            // loaded templates, only A is attached. Elements absent from the map get no
            // properties.
            if (defaultPropertiesAsDic.TryGetValue(element, out string[]? property))
            {
                propertyTemplateForElement
                     .AddRange(propertyTemplates.Where(pt => property.Contains(pt.Name)));
            }

            var (type, subType) = Constants.Notations.GetTypeAndSubTypeElements(notationName, element);

            // Determine templates and remaining properties
            var nodeTemplateProperties = propertyTemplateForElement.Where(p => p.Visible).ToList();
            // Visible templates go on the node templates; hidden ones go on the element itself.
            var notationElementProperty = propertyTemplateForElement.Where(p => !p.Visible).ToList();

            // Check if element already exists
            if (!elements.ContainsKey(element)) // New notation element
            {
                // `levels` is always the full list loaded in `InitializeAsync`, whatever the
                // notation's default activity. With four loaded levels this yields four node
                // templates, all with properties activated.
                nodeTemplates.AddRange(levels.Select(level => new NodeTemplate
                {
                    Name = "",
                    IsPropertiesActivated = true,
                    IsChildNodesActivated = false,
                    Level = level,
                    PropertyTemplates = nodeTemplateProperties
                }));

                // Looking up the display name throws `KeyNotFoundException` if the display-name
                // map lacks the element.
                notationElementsToAdd.Add(new NotationElement
                {
                    Name = element,
                    DisplayName = elementsDisplayNamesAsDic[element],
                    IsActive = true,
                    Type = type,
                    SubType = subType,
                    NodeTemplates = nodeTemplates,
                    LevelSettings = levels,
                    CanHaveChildren = elementsCanHaveChilds.Contains(element),
                    Notation = notation,
                    Styles = DefaultStylesHelper.GetNotationElementStyles(element, notationName),
                    PropertyTemplates = notationElementProperty
                });
            }
            else // Existing notation element
            {
                var existingElement = elements[element];
                // New templates are only created for levels linked to the element that no existing
                // template references by `LevelId`. Example: linked levels 1, 2 and 3 with
                // templates for 1 and 2 yields one template for level 3. Unlike templates for new
                // elements, these start with properties and paper disabled.
                NodeTemplate[] newNodeTemplates = existingElement.LevelSettings
                    .Where(ls => existingElement.NodeTemplates.All(x => x.LevelId != ls.Id))
                    .Select(level => new NodeTemplate
                    {
                        Name = "",
                        IsPropertiesActivated = false,
                        PaperEnabled = false,
                        IsChildNodesActivated = false,
                        Level = level,
                        NotationElement = existingElement,
                        NotationElementId = existingElement.Id,
                        LevelId = level.Id,
                        PropertyTemplates = nodeTemplateProperties
                    }).ToArray();

                if (newNodeTemplates.Length != 0)
                {
                    nodeTemplatesToAdd.AddRange(newNodeTemplates);
                }

                // Use local variable for elementFromData
                var elementFromData = elements[element];

                // Display name, child capability, type and subtype are overwritten from the
                // constants on every run. Existing node templates and styles are left as they are.
                elementFromData.DisplayName = elementsDisplayNamesAsDic[element];
                elementFromData.CanHaveChildren = elementsCanHaveChilds.Contains(element);
                elementFromData.Type = type;
                elementFromData.SubType = subType;

                // Hidden properties are only added when no attached property has the same name;
                // none are ever removed.
                foreach (var prop in notationElementProperty)
                {
                    if (!elementFromData.PropertyTemplates.Any(x => x.Name == prop.Name))
                        elementFromData.PropertyTemplates.Add(prop);
                }

                existingElements.Add(elementFromData);
            }
        }

        // Bulk operations
        Db.NotationElements.AddRange(notationElementsToAdd);
        Db.NodeTemplates.AddRange(nodeTemplatesToAdd);
        // The refreshed existing elements are marked for update on the shared context, alongside
        // the new elements and node templates added above.
        Db.NotationElements.UpdateRange(existingElements);
    }
}
