/*
 * Builds the default visual styles for diagram elements and connectors. GetNotationElementStyles
 * starts from a shared baseline and then overrides selected properties according to the notation
 * and the element type. The baseline uses theme CSS variables for text, fill and border, a solid
 * non-dashed border, font size 14, and a width and height taken from DefaultShapeSettings.GetSize.
 * GetNotationConnectorStyles returns a fixed connector look and varies only the edge routing, by
 * notation and connection type. Both methods build a new object on every call, so callers may
 * change the result freely.
 */
using WelveLia.Domain.ProcessModeling.Entities.Configuration;
using WelveLia.Shared.Constants;
using WelveLia.Shared.Enums;
using System;

namespace WelveLia.Helpers;

public static class DefaultStylesHelper
{
    /// <summary>
    /// Font size used for elements and connectors unless a notation overrides it; the c4 branch
    /// raises it to 16.
    /// </summary>
    public const int DEFAULT_STYLE_FONT_SIZE = 14;

    /// <summary>
    /// The colour constants are CSS var() references rather than literal colours, so the real
    /// colour comes from whatever stylesheet defines these custom properties where the style is
    /// rendered.
    /// </summary>
    public const string TEXT_COLOR = "var(--fg-gray-primary)";
    public const string FILL_COLOR = "var(--bg-accent-node)";
    public const string BORDER_COLOR = "var(--fg-gray-primary)";
    public const string BORDER_TYPE = "solid";
    public const bool BORDER_DASHED = false;


    /// <summary>
    /// notationName is matched case-insensitively because it is lowered before the switch, while
    /// type is compared exactly, so "Activity" would not match "activity". Any notation or type
    /// without a case keeps every baseline value, so a new element type needs a case here only if
    /// it should differ from the defaults. notationName must not be null, since ToLower is called
    /// on it.
    /// </summary>
    public static NotationElementStyles GetNotationElementStyles(string type, string notationName)
    {
        // The size tuple is read as (width, height): Item1 goes to Width and Item2 to Height.
        var size = DefaultShapeSettings.GetSize(notationName, type);

        var style = new NotationElementStyles
        {
            TextColor = TEXT_COLOR,
            FillColor = FILL_COLOR,
            BorderColor = BORDER_COLOR,
            BorderDashed = BORDER_DASHED,
            BorderType = BORDER_TYPE,
            FontSize = DEFAULT_STYLE_FONT_SIZE,
            Width = size.Item1,
            Height = size.Item2
        };

        // Each notation branch overwrites only the properties it names; everything else stays as
        // set in the initializer above.
        switch (notationName.ToLower())
        {
            case "bpmn":
                {
                    // In bpmn only group_none changes, becoming dashed; the conditional leaves
                    // every other type at the baseline BorderDashed.
                    style.BorderDashed = (type == "group_none") ? true : style.BorderDashed;

                    break;
                }
            case "epc":
                {
                    // Each epc type gets its own fill and border pair; types with no case here,
                    // including unknown ones, keep the theme variables for both.
                    switch (type)
                    {
                        case "activity":
                            style.FillColor = "#A5FF6CE6";
                            style.BorderColor = "#95DE64";
                            break;

                        case "organizational_unit":
                            style.FillColor = "#FFD656E6";
                            style.BorderColor = "#E5A63B";
                            break;

                        case "person":
                            style.FillColor = "#FFCC58E6";
                            style.BorderColor = "#FFA43A";
                            break;

                        case "role":
                            style.FillColor = "#FFD752E6";
                            style.BorderColor = "#E5C360";
                            break;

                        case "document":
                            style.FillColor = "#DFE8F5E6";
                            style.BorderColor = "#9CB6DB";
                            break;

                        case "risk":
                            style.FillColor = "#FF7373E6";
                            style.BorderColor = "#E55050";
                            break;

                        case "location":
                            style.FillColor = "#D5FD5EE6";
                            style.BorderColor = "#C1E555";
                            break;

                        case "it_system":
                            style.FillColor = "#8ABAFFE6";
                            style.BorderColor = "#659AE5";
                            break;

                        case "database":
                            style.FillColor = "#C1CDC8E6";
                            style.BorderColor = "#ABABAB";
                            break;

                        case "product":
                            style.FillColor = "#FFCC69E6";
                            style.BorderColor = "#E5A830";
                            break;

                        case "interface":
                            style.FillColor = "#CFD4DBE6";
                            style.BorderColor = "#A5B1C2";
                            break;
                        case "entity":
                            style.FillColor = "#62F8BCE6";
                            style.BorderColor = "#43DEA0";
                            break;
                        case "cluster_information":
                            style.FillColor = "#DDD6FFE6";
                            style.BorderColor = "#B3A3FF";
                            break;
                        case "event":
                            style.FillColor = "#FCACE4E6";
                            style.BorderColor = "#E090C8";
                            break;
                    }
                    break;
                }
            case "archimate":
                {
                    // archimate types are grouped by prefix (business_, app_, techno_,
                    // motivation_, impl_, strategy_), and each group shares one fill and border
                    // pair. A new type in an existing group needs its own case label to pick up
                    // the group colours.
                    switch (type)
                    {
                        case "business_actor":
                        case "business_event":
                        case "business_role":
                        case "business_collaboration":
                        case "business_interface":
                        case "business_process":
                        case "business_service":
                        case "business_product":
                        case "business_function":
                        case "business_contract":
                        case "business_interaction":
                        case "business_object":
                        case "business_representation":
                            style.FillColor = "#FFF6AD90";
                            style.BorderColor = "#FFBD2E";
                            break;
                        case "a_location":
                            style.FillColor = "#F9D2DF90";
                
                            style.BorderColor = "#CA48E5";
                
                            break;
                        // a_grouping is the only archimate type that also changes the border
                        // style, combining a transparent fill with a dashed border.
                        case "a_grouping":
                            style.FillColor = "transparent";
                            style.BorderColor = "#CA48E5";
                            style.BorderDashed = true;
                            break;
                        case "app_component":
                        case "app_interface":
                        case "app_collaboration":
                        case "app_interaction":
                        case "app_object":
                        case "app_function":
                        case "app_process":
                        case "app_service":
                        case "app_event":
                            style.FillColor = "#CCE1FF90";
                            style.BorderColor = "#2E85FF";
                            break;
                        case "techno_process":
                        case "techno_service":
                        case "techno_device":
                        case "techno_interaction":
                        case "techno_equipment":
                        case "techno_system_po":
                        case "techno_interface":
                        case "techno_collaboration":
                        case "techno_function":
                        case "techno_facility":
                        case "techno_artifact":
                        case "techno_material":
                        case "techno_event":
                        case "techno_node":
                        case "techno_path":
                        case "techno_communication_network":
                        case "techno_distribution_network":
                            style.FillColor = "#D9F2DE90";
                            style.BorderColor = "#62CB77";
                            break;
                        case "motivation_stakeholder":
                        case "motivation_requirement":
                        case "motivation_outcome":
                        case "motivation_meaning":
                        case "motivation_value":
                        case "motivation_driver":
                        case "motivation_principle":
                        case "motivation_goal":
                        case "motivation_assessment":
                        case "motivation_constraint":
                            style.FillColor = "#D9D2F990";
                            style.BorderColor = "#6448E5";
                            break;
                        case "impl_deliverable":
                        case "impl_work_package":
                        case "impl_plateau":
                        case "impl_implementation_event":
                        case "impl_gap":
                            style.FillColor = "#F6D6D590";
                            style.BorderColor = "#DA5752";
                            break;
                        case "strategy_resource":
                        case "strategy_value_stream":
                        case "strategy_course_of_action":
                        case "strategy_capability":
                            style.FillColor = "#FCDB9290";
                            style.BorderColor = "#DF6B20";
                            break;
                        // a_or sets both colours, while a_and sets only the fill and keeps the
                        // baseline border variable.
                        case "a_or":
                            style.BorderColor = "#0A0C0F";
                            style.FillColor = "#0A0C0F90";
                            break;
                        case "a_and":
                            style.FillColor = "#0A0C0F90";
                            break;
                    }
                    break;
                }
            case "workflow":
                {
                    // workflow makes the border of input elements transparent and dashes the
                    // border of workflow_group; all other workflow types keep the baseline.
                    style.BorderColor = (type == "input") ? "transparent" : style.BorderColor;
                    style.BorderDashed = (type == "workflow_group") ? true : style.BorderDashed;
                    break;
                }
            case "uml_component":
                {
                    // uml_object is the only type that sets FontUnderline here; every other type
                    // keeps the default that NotationElementStyles gives this property, since the
                    // initializer above does not set it.
                    style.FontUnderline = (type == "uml_object") ? true : style.FontUnderline;
                    // Independent of the underline check above, so uml_port gets only the literal
                    // fill "#ffffff" and uml_object gets only the underline.
                    style.FillColor = (type == "uml_port") ? "#ffffff" : style.FillColor;
                    break;
                }
            case "c4":
                {
                    // This local hides the class constant TEXT_COLOR inside the c4 branch, so the
                    // assignments below use "#ffffff" rather than the theme variable; outside this
                    // block TEXT_COLOR still means the constant.
                    var TEXT_COLOR = "#ffffff";

                    // Every c4 element, including types without a case below, gets font size 16
                    // before the type switch runs.
                    style.FontSize = 16;

                    switch (type)
                    {
                        case "c4_person":
                            style.FillColor = "#08427BE5";
                            style.BorderColor = "transparent";
                            style.TextColor = TEXT_COLOR;
                            style.FontSize = 16;
                            break;
                        case "c4_software_system":
                            style.FillColor = "#1168BDE5";
                            style.BorderColor = "transparent";
                            style.TextColor = TEXT_COLOR;
                            break;
                        // The two database variants keep a visible border colour, while the other
                        // c4 cases with a border override make it transparent.
                        case "c4_container_database":
                            style.FillColor = "#438DD5E5";
                            style.BorderColor = "#4086C9";
                            style.TextColor = TEXT_COLOR;
                            break;
                        case "c4_container":
                            style.FillColor = "#438DD5E5";
                            style.BorderColor = "transparent";
                            style.TextColor = TEXT_COLOR;
                            break;
                        // c4_component sets no TextColor, so unlike the other c4 cases it keeps
                        // the baseline theme text colour.
                        case "c4_component":
                            style.FillColor = "#85BBF0E5";
                            style.BorderColor = "transparent";
                            break;
                        case "c4_external_software_system":
                            style.FillColor = "#A1A1A1E5";
                            style.TextColor = TEXT_COLOR;
                            style.BorderColor = "transparent";
                            break;
                        case "c4_external_container_database":
                            style.FillColor = "#A1A1A1E5";
                            style.BorderColor = "#9C9C9C";
                            style.TextColor = TEXT_COLOR;
                            break;
                        case "c4_external_container":
                            style.FillColor = "#A1A1A1E5";
                            style.BorderColor = "transparent";
                            style.TextColor = TEXT_COLOR;
                            break;
                    }
                    break;
                }
        }
        return style;
    }

    /// <summary>
    /// All visual properties are constant; notationName (lowered, so case-insensitive) and
    /// connectionType only decide EdgeType. Example: ("C4", StraightFlow) gives "straight" and
    /// ("bpmn", Default) gives "straight", while ("bpmn", StraightFlow) or any other notation gives
    /// "step". Line, font and label border colours all reuse the class TEXT_COLOR constant.
    /// </summary>
    public static NotationConnectorStyle GetNotationConnectorStyles(string notationName, ConnectionType connectionType)
    {

        return new NotationConnectorStyle
        {
            LineColor = TEXT_COLOR,
            FontColor = TEXT_COLOR,
            FontSize = DEFAULT_STYLE_FONT_SIZE,
            FontBold = false,
            FontItalic = false,
            FontUnderline = false,
            FontStrikethrough = false,
            LabelBorderVisible = true,
            LabelBorderColor = TEXT_COLOR,
            LabelBackgroundColor = "var(--bg-accent)",
            EdgeType = notationName.ToLower() switch
            {
                "c4" when connectionType == ConnectionType.StraightFlow
                    => "straight",
                "bpmn" when connectionType == ConnectionType.Default
                    => "straight",
                _ => "step"
            },
        };
    }
}
