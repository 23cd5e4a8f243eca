/*
 * Groups the messages an export uses for map rendering failures, an empty map and a
 * table-of-contents placeholder, plus optional steps-table texts. Default supplies Russian texts
 * and leaves StepsTable null.
 */
using WelveLia.Export.TipTapToDocx.StepsTable;

namespace WelveLia.Export.TipTapToDocx;

public sealed record ExportLocalizedStrings(
    string MapRenderBrowserUnavailable,
    string MapRenderFailed,
    string EmptyMapPlaceholder,
    string TableOfContentsPlaceholder,
    StepsTableLocalization? StepsTable = null)
{
    public static ExportLocalizedStrings Default { get; } = new(
        MapRenderBrowserUnavailable: "Не удалось отрендерить карту процесса: серверный Chromium недоступен.",
        MapRenderFailed: "Не удалось отрендерить карту процесса при экспорте регламента.",
        EmptyMapPlaceholder: "[Карта процесса]",
        TableOfContentsPlaceholder: "Обновите оглавление для отображения содержимого",
        StepsTable: null);
}
