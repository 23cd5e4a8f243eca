/*
 * Supplies default sizes, minimum sizes, fill and border styles and a resizability check for
 * diagram elements, each keyed by a notation name and an element type string. GetSize maps a
 * notation and element pair to a base width and height and can scale it. GetMinimalSize asks
 * IsResizable whether an element may shrink to 20×20; if not, the element keeps its GetSize
 * default. GetSize and IsResizable lower-case the notation, but GetStyle matches it exactly, so
 * "EPC" gets EPC sizes but an unchanged style. Element names are always matched case-sensitively.
 */
using WelveLia.Shared.Constants.NotationElements;
using WelveLia.Shared.Constants.NotationElements.Uml;
using WelveLia.Shared.Extensions;
using WelveLia.Shared.Interfaces;
using static WelveLia.Shared.Extensions.NodeStyleExtensions;

namespace WelveLia.Shared.Constants;

public static class DefaultShapeSettings
{
    /// <summary>
    /// The notation is lower-cased before matching, so a null notation throws
    /// NullReferenceException. An unknown notation yields 40×40, and every notation except c4 has
    /// its own fallback for unknown elements; an unknown c4 element throws
    /// ArgumentOutOfRangeException instead. For bpmn the set checks run in order, so an element
    /// found in EventElements is 40×40 even if a later set also holds it. Sub-processes are
    /// 540×240, except callActivity and sub_process_collapsed, which use the 160×100 task size.
    /// </summary>
    public static (int Width, int Height) GetSize(string notation, string element, double factor = 1)
    {
        (int Width, int Height) result = notation.ToLower() switch
        {
            "bpmn" => element switch
            {
                var e when BpmnElements.EventElements.Contains(e) => (40, 40),
                var e when BpmnElements.TaskElements.Contains(e) => (160, 100),
                var e when BpmnElements.SubProcessesElements.Contains(e) =>
                    element switch
                    {
                        "callActivity" or "sub_process_collapsed" => (160, 100),
                        _ => (540, 240)
                    },
                "group_none" => (160, 100),
                "emptyPool" => (1100, 100),
                "dataStorage" => (60, 60),
                "horizontalRoad" => (1100, 500),
                "verticalRoad" => (500, 1100),
                "outputData" or "dataObject" or "inputData" => (60, 80),
                _ => (60, 60)
            },
            "vad" => element switch
            {
                "technical_term" => (180, 100),
                "cluster" => (180, 100),
                "value_added_chain" => (240, 100),
                "organization_unit" => (200, 100),
                "product_service" => (180, 80),
                "info_service" => (200, 80),
                _ => (40, 40)
            },
            "dfd" => element switch
            {
                "dfd_external_entity" => (160, 100),
                "dfd_process" => (160, 160),
                "dfd_data_storage" => (160, 100),
                _ => (40, 40)
            },
            "epc" => element switch
            {
                "activity" => (200, 100),
                "event" => (200, 100),
                "and" or "xor" or "or" => (40, 40),
                "organizational_unit" => (200, 100),
                "cluster_information" => (200, 100),
                _ => (200, 100)
            },
            "workflow" => element switch
            {
                "workflow_group" => (160, 100),
                "superProcess" or "ifElement" or "informationSystems" => (160, 100),
                "in_out" => (160, 60),
                "input" => (160, 100),
                "horizontalRoad" => (1100, 500),
                "verticalRoad" => (500, 1100),
                _ => (40, 40)
            },
            "archimate" => element switch
            {
                "a_or" or "a_and" => (20, 20),
                _ => (200, 100)
            },
            "dragon" => element switch
            {
                "header" or "footer" or "action" or "choice" or "question" or "duration"
                    or "operation_simple_input" or "operation_simple_output" or "pause"
                    or "timer" =>
                    (156, 48),
                "branch" or "shelf" or "variant" or "address" or "comment" or "insertion"
                    or "additional_parameter" =>
                    (156, 64),
                "loop_end" or "loop_start" => (188, 64),
                "operation_input" or "operation_output" or "parallel_process" => (156, 88),
                _ => (40, 40)
            },
            "uml_deployment" => element switch
            {
                "uml_component" or "uml_artefact" or "uml_deployment_specification" => (200, 100),
                "uml_interface" => (200, 200),
                "uml_node" => (220, 200),
                "uml_device" => (220, 200),
                "uml_runtime" => (380, 200),
                _ => (40, 40)
            },
            "uml_component" => element switch
            {
                "uml_component" or "uml_object" => (200, 100),
                "uml_interface" or "uml_class" => (200, 200),
                "uml_port" => (20, 20),
                "uml_provided_interface" => (20, 60),
                "uml_required_interface" => (20, 60),
                _ => (40, 40)
            },
            "c4" => element switch
            {
                "c4_person" => (180, 180),
                "c4_software_system" or "c4_external_software_system" or
                    "c4_component" or "c4_container" or "c4_external_container" => (220, 140),
                "c4_container_database" or "c4_external_container_database" => (220, 140),
                _ => throw new ArgumentOutOfRangeException(nameof(element), element, null)
            },
            _ => (40, 40)
        };
        // Scaling uses Convert.ToInt32, which rounds to the nearest integer with ties to even. For
        // example, 160×100 at factor 0.75 gives 120×75, and a 40 width at 0.5125 gives 20.5, which
        // rounds to 20. A factor of 0 gives 0×0, and a product beyond the int range throws
        // OverflowException.
        if (factor != 1)
        {
            result.Width = Convert.ToInt32(result.Width * factor);
            result.Height = Convert.ToInt32(result.Height * factor);
        }
        return result;
    }

    /// <summary>
    /// Road elements are matched before the notation is considered, so horizontalRoad is 300×60 in
    /// every notation. Any other element may shrink to 20×20 only if IsResizable returns true.
    /// Otherwise its minimum is GetSize at factor 1, which equals its default, so it cannot shrink,
    /// and an unknown c4 element throws here too.
    /// </summary>
    public static (int Width, int Height) GetMinimalSize(string notation, string element) =>
        element switch
        {
            "horizontalRoad" => (300, 60),
            "verticalRoad" => (60,300),
            _ => IsResizable(element, notation) ? (20, 20) : GetSize(notation, element)
        };

    /// <summary>
    /// The callout minimum is the same for every notation and element.
    /// </summary>
    public static (int Width, int Height) GetMinimalCalloutSize() => (50, 10);

    /// <summary>
    /// Only the exact lower-case "epc" notation gets overrides; every other notation or element
    /// returns the passed nodeStyle as it is. Each listed EPC element passes CopyWith a lambda that
    /// sets the fill colour and sets the border to white. The and, xor and or gateways set only the
    /// fill, so their border stays as in nodeStyle. entity and cluster_information share the same
    /// fill.
    /// </summary>
    public static INodeStyle GetStyle(string notation, string element, INodeStyle nodeStyle)
    {
        return notation switch
        {
            "epc" => element switch
            {
                "and" or "xor" or "or" => nodeStyle.CopyWith(style => style.FillColor = "#c4cad0"),
                "activity" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#f2a541";
                    style.BorderColor = "white";
                }),
                "event" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#abc4a1";
                    style.BorderColor = "white";
                }),
                "organizational_unit" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#db9781";
                    style.BorderColor = "white";
                }),
                "person" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#ffbfa0";
                    style.BorderColor = "white";
                }),
                "role" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#95bf8f";
                    style.BorderColor = "white";
                }),
                "location" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#c496ff";
                    style.BorderColor = "white";
                }),
                "it_system" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#ff96d3";
                    style.BorderColor = "white";
                }),
                "database" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#96c7ff";
                    style.BorderColor = "white";
                }),
                "document" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#d1a3ff";
                    style.BorderColor = "white";
                }),
                "product" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#96bdff";
                    style.BorderColor = "white";
                }),
                "risk" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#f5817a";
                    style.BorderColor = "white";
                }),
                "interface" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#30CE40";
                    style.BorderColor = "white";
                }),
                "entity" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#75dbcd";
                    style.BorderColor = "white";
                }),
                "cluster_information" => nodeStyle.CopyWith(style =>
                {
                    style.FillColor = "#75dbcd";
                    style.BorderColor = "white";
                }),
                _ => nodeStyle
            },
            _ => nodeStyle
        };
    }


    /// <summary>
    /// Resizability is decided by each notation's own element class after lower-casing the
    /// notation. An unknown notation returns false, which makes GetMinimalSize fall back to the
    /// default size. Unlike the other methods here, the element type comes first and the notation
    /// second.
    /// </summary>
    public static bool IsResizable(string type, string notationName)
    {
        return notationName.ToLower() switch
        {
            "bpmn" => BpmnElements.IsResizable(type),
            "epc" => EpcElements.IsResizable(type),
            "workflow" => WorkflowElements.IsResizable(type),
            "vad" => VadElements.IsResizable(type),
            "archimate" => ArchimateElements.IsResizable(type),
            "dfd" => DfdElements.IsResizable(type),
            "uml_deployment" => UmlDeploymentElements.IsResizable(type),
            "uml_component" => UmlComponentsElements.IsResizable(type),
            "c4" => C4Elements.IsResizable(type),
            _ => false
        };
    }
}
