/*
 * Maps a Business Studio element type name, with its numbering already stripped by
 * BsComparisonsBuilder, to a BPMN Visio master name. The case-insensitive table below is checked
 * first and StencilMappings second. When neither table knows the name, the result is null and that
 * master is left out of the comparison map.
 */
using WelveLia.VisioTools.MapNotations;

namespace WelveLia.BusinessStudioTools.Import.Bpmn
{
    /// <summary>
    /// Maps Business Studio (PSM) element types to BPMN Visio master names.
    /// </summary>
    internal sealed partial class BsMapVisioToBpmn : IMapVisioNotation
    {
        /// <summary>
        /// Keys match regardless of case, so "Task" and "TASK" give the same result. Because
        /// MapElement applies ?? in that order, an entry here wins over StencilMappings for the
        /// same name. All three sequence-flow kinds map to "Default".
        /// </summary>
        private static readonly Dictionary<string, string> Mappings = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Task"] = "task",
            ["Subprocess"] = "sub_process_collapsed",
            ["Pool"] = "participant",
            ["Data object"] = "data_object_in",
            ["Simple Event"] = "intermediate_event_catch_none",
            ["Message event"] = "intermediate_event_catch_message",
            ["Timer event"] = "intermediate_event_catch_timer",
            ["Sequence flow"] = "Default",
            ["Conditional sequence flow"] = "Default",
            ["Default sequence flow"] = "Default",
            ["Событие"] = "intermediate_event_catch_none",
            ["Событие по времени"] = "intermediate_event_catch_timer",
            ["Вых. костыль"] = "boundary_event_compensation",
            ["Сообщение"] = "intermediate_event_catch_message",
            ["Сообщение от системы"] = "intermediate_event_catch_message",
            ["Сообщение ВСОиЖФ"] = "intermediate_event_catch_message",
            ["Сообщение внешнее"] = "intermediate_event_catch_message",
            ["Критический выход"] = "end_event_terminate",
            ["Терминальное событие"] = "end_event_terminate",
            ["Внутреннее событие"] = "intermediate_event_catch_none",
        };

        /// <summary>
        /// Maps a PSM element type, or else a BPMN stencil name, to a BPMN Visio master name.
        /// </summary>
        public string? MapElement(string visioElementName) =>
            Mappings.GetValueOrDefault(visioElementName) ?? StencilMappings.GetValueOrDefault(visioElementName);
    }
}
