/*
 * Turns a raw event table into cleaned, sorted columns: emoji are stripped from the text columns,
 * the element path and window title are read into a skeleton and captions, personal data is
 * scrubbed, and each event gets a role, a signature, a joined text with its hash and several
 * caption keys. Most derived columns are computed through DistinctRows, once per distinct
 * combination of their input columns, and then spread back to every row, so each mapping may
 * depend only on those inputs. The stages run in a fixed order because later columns read earlier
 * ones, and the signature column is rebuilt midway. At the end the rows are put in stable
 * trace-then-time order, and every output column is reordered by that same permutation.
 */
using WelveLia.TaskMining.Engine.Events;
using WelveLia.TaskMining.Engine.Letters;

namespace WelveLia.TaskMining.Engine.Preprocessing;

/// <summary>
/// Детерминированная предобработка событий записи: очистка текстовых столбцов, разбор пути элемента,
/// подписи и роли элементов, текст и хеш события, ключи подписей и упорядочение по трассе и времени.
/// </summary>
public static class Preprocessor
{
    private const string TextSeparator = " | ";
    private const string TypeIntoEvent = "typeinto";

    /// <summary>Столбцы, из которых складывается текст события; от этого текста считается и его хеш.</summary>
    public static readonly IReadOnlyList<string> TextColumns = ["EventType", "ProcessName", "ControlType",
        "ControlContent", "XPath"];

    private readonly record struct PathReading(string WindowTitle, string Skeleton, string ControlCaption, string PlaceCaption);

    /// <summary>Предобрабатывает таблицу событий и возвращает упорядоченные по трассе и времени столбцы.</summary>
    public static PreprocessedEvents Run(RawEventTable events, CancellationToken cancellationToken)
    {
        var cancel = cancellationToken;
        cancel.ThrowIfCancellationRequested();

        var eventType = StripEmoji(events.EventType, cancel);
        var processName = StripEmoji(events.ProcessName, cancel);
        var recordedTitle = StripEmoji(events.WindowTitle, cancel);
        var controlTypeNameRaw = StripEmoji(events.ControlType, cancel);
        var controlValue = StripEmoji(events.ControlContent, cancel);
        var xpath = StripEmoji(events.XPath, cancel);
        // Path reading depends only on the path and the recorded title, so ReadPath runs once per
        // distinct pair rather than once per row.
        var paths = DistinctRows.Of(cancel, xpath, recordedTitle);
        var readings = paths.Apply(row => ReadPath(xpath[row], recordedTitle[row]));
        var windowTitle = paths.Spread(readings.Select(reading => reading.WindowTitle).ToArray());
        var skeleton = paths.Spread(readings.Select(reading => reading.Skeleton).ToArray());
        var controlCaption = paths.Spread(readings.Select(reading => reading.ControlCaption).ToArray());
        var placeCaption = paths.Spread(readings.Select(reading => reading.PlaceCaption).ToArray());
        cancel.ThrowIfCancellationRequested();

        var eventTypeText = MapValues(eventType, PiiScrubber.ScrubPii, cancel);
        var processNameText = MapValues(processName, name => PiiScrubber.ScrubPii(PiiScrubber.NormalizeProcessName(name)), cancel);
        var controlTypeText = MapValues(controlTypeNameRaw, PiiScrubber.ScrubPii, cancel);
        // Content is scrubbed, then trimmed, and the trimmed result is scrubbed again.
        var scrubbedContent = MapValues(controlValue, content => PiiScrubber.ScrubPii(PiiScrubber.TrimControlContent(PiiScrubber.ScrubPii(content))), cancel);
        // Content of typeinto events is cleared. The grouping includes the event type because the
        // outcome depends on both columns.
        var controlContentText = DistinctRows.Of(cancel, scrubbedContent, eventType).Map(row => IsTypeInto(eventType[row]) ? "" : scrubbedContent[row]);
        cancel.ThrowIfCancellationRequested();

        // Роль элемента — по пути, типу элемента и типу события.
        var controlRole = DistinctRows.Of(cancel, skeleton, controlTypeText, eventType).Map(row => ControlRoles.ControlRole(skeleton[row], controlTypeText[row], eventType[row]));
        // Подпись элемента — его собственный текст, если он непуст и не является надписью документа окна;
        // иначе — подпись элемента из пути.
        var signature = DistinctRows.Of(cancel, controlContentText, windowTitle, controlCaption).Map(row => Captions.UsableCaption(
            controlContentText[row].Trim().Length > 0 && !Captions.IsDocumentLabel(controlContentText[row], windowTitle[row]) ? controlContentText[row] : controlCaption[row]));
        cancel.ThrowIfCancellationRequested();
        var signatureInModel = DistinctRows.Of(cancel, skeleton, signature).Map(row => Captions.SignatureSlot(skeleton[row], signature[row]));
        // Container signatures are derived per process from the signatures and their model slots;
        // an empty result marks a row with no container signature left.
        var containerSignature = DatasetPasses.DropContainerSignatures(signature.AsRows(), signatureInModel.AsRows(), processNameText.AsRows(), cancel);
        // Подпись фонового элемента сбрасывается, если у него не осталось подписи контейнера.
        var signatures = new string[signature.Count];
        for (var row = 0; row < signatures.Length; row++)
        {
            DistinctRows.CheckCancellation(row, cancel);
            // Example: role "фон", container signature "" and signature "OK" gives ""; the same
            // row with a non-empty container signature keeps "OK".
            signatures[row] = string.Equals(controlRole[row], "фон", StringComparison.Ordinal) && containerSignature[row].Length == 0 && signature[row].Length > 0
                ? "" : signature[row];
        }

        // From here on, signature holds the cleared values, so the caption place, label flag, text
        // path, keys and output all see them. The container signatures were computed from the
        // earlier values.
        signature = StringColumn.FromRows(signatures);
        cancel.ThrowIfCancellationRequested();
        var captionPlace = DistinctRows.Of(cancel, skeleton, signature).Map(row => Captions.CaptionPlace(skeleton[row], signature[row]));
        var signatureIsLabel = DatasetPasses.LabelCaptions(signature.AsRows(), captionPlace.AsRows(), processNameText.AsRows(), cancel);

        // Флаг подписи — в виде кодов строк для группировки вместе с кодами столбцов.
        var captionCountValue = DistinctRows.FlagCodes(signatureIsLabel);
        cancel.ThrowIfCancellationRequested();
        // The ControlContent part of the event text keeps a signature only when it is flagged as a
        // label; otherwise it is empty.
        var labelOnly = DistinctRows.Of(cancel, signature.RowCodes, captionCountValue).Map(row => signatureIsLabel[row] ? signature[row] : "");
        // For a non-label signature, every literal [@Name='…'] predicate with that signature is
        // removed from the skeleton. Example: skeleton "/Window/Button[@Name='Save']" with
        // signature "Save" gives "/Window/Button"; a label signature leaves the skeleton
        // unchanged.
        var textPath = DistinctRows.Of(cancel, skeleton.RowCodes, signature.RowCodes, captionCountValue).Map(row =>
            !signatureIsLabel[row] && signature[row].Length > 0 ? skeleton[row].Replace($"[@Name='{signature[row]}']", "", StringComparison.Ordinal) : skeleton[row]);

        // The order of TextColumns fixes the order of parts in the joined text and therefore the
        // hash. A name without a case here throws.
        var textPieces = TextColumns.Select(column => column switch
        {
            "EventType" => eventTypeText,
            "ProcessName" => processNameText,
            "ControlType" => controlTypeText,
            "ControlContent" => labelOnly,
            "XPath" => textPath,
            _ => throw new InvalidOperationException("Неизвестная колонка текста события: " + column)
        }).ToArray();
        // Текст события — склейка текстовых столбцов, считается по различным сочетаниям их значений.
        var textPartsOf = DistinctRows.Of(cancel, textPieces);
        // Example: parts "click", "app", "Button", "", "/Window/Button" are joined with the
        // separator into "click | app | Button |  | /Window/Button".
        var eventTextValue = textPartsOf.Apply(row => string.Join(TextSeparator, textPieces.Select(piece => piece[row])) ?? "");
        var eventText = textPartsOf.Spread(eventTextValue);
        // The hash is taken from the joined text, so rows with equal text always get equal hashes.
        var uniqueHash = textPartsOf.Spread(eventTextValue.Select(PiiScrubber.Md5Hex).ToArray());
        cancel.ThrowIfCancellationRequested();
        var applicationValue = DistinctRows.Of(cancel, windowTitle).Map(row => Captions.NormalizeTarget(windowTitle[row]));

        // Ключи подписей — по типу события, роли, подписи и её флагу.
        var captionKeys = DistinctRows.Of(cancel, eventType.RowCodes, controlRole.RowCodes, signature.RowCodes, captionCountValue);
        var captionKey = captionKeys.Map(row => CaptionLetterKeys.CaptionKey(eventType[row], controlRole[row], signature[row], signatureIsLabel[row]));
        var valueKey = captionKeys.Map(row => CaptionLetterKeys.ValueKey(eventType[row], controlRole[row], signature[row], signatureIsLabel[row]));
        var captionShown = DistinctRows.Of(cancel, signature.RowCodes, captionCountValue).Map(row => CaptionLetterKeys.CaptionShown(signature[row], signatureIsLabel[row]));
        var controlNode = DistinctRows.Of(cancel, skeleton).Map(row => XPathReader.ControlNode(skeleton[row]));
        // The generic key uses the emoji-stripped process name, not the normalized and scrubbed
        // processNameText.
        var genericName = DistinctRows.Of(cancel, eventType, controlRole, placeCaption, signature, controlNode, processName)
            .Map(row => CaptionLetterKeys.GenericKey(eventType[row], controlRole[row], placeCaption[row], signature[row], controlNode[row], processName[row]));

        // Упорядочение по трассе и времени события; номер события внутри трассы — по этому порядку.
        cancel.ThrowIfCancellationRequested();
        // Rows are ordered by trace id, then by event time ticks, and then by their original
        // index, so ties keep their input order.
        var sortOrder = RowOrder.Stable(events.TraceIds, row => events.EventTimes[row].Ticks, cancel);
        cancel.ThrowIfCancellationRequested();
        var traceIds = new long[sortOrder.Length];
        var eventTimes = new DateTime[sortOrder.Length];
        var signatureSpecific = new bool[sortOrder.Length];
        var eventSequence = new int[sortOrder.Length];
        for (var position = 0; position < sortOrder.Length; position++)
        {
            DistinctRows.CheckCancellation(position, cancel);
            var row = sortOrder[position];
            traceIds[position] = events.TraceIds[row];
            eventTimes[position] = events.EventTimes[row];
            signatureSpecific[position] = signatureIsLabel[row];
            // After sorting, each trace's rows are contiguous, so the sequence counts up within a
            // trace and restarts at 0 when the trace id changes. Example: trace ids 5, 5, 7 give
            // 0, 1, 0.
            eventSequence[position] = position > 0 && traceIds[position - 1] == traceIds[position] ? eventSequence[position - 1] + 1 : 0;
        }

        // Each column is reordered by the same sortOrder, so position i refers to the same event
        // in every output column.
        return new PreprocessedEvents(
            traceIds, eventSequence, uniqueHash.Reorder(sortOrder), eventText.Reorder(sortOrder),
            eventTimes, processName.Reorder(sortOrder), applicationValue.Reorder(sortOrder), signature.Reorder(sortOrder),
            placeCaption.Reorder(sortOrder), signatureSpecific, controlRole.Reorder(sortOrder), captionKey.Reorder(sortOrder),
            captionShown.Reorder(sortOrder), genericName.Reorder(sortOrder), valueKey.Reorder(sortOrder));
    }

    private static PathReading ReadPath(string xpath, string recordedTitle)
    {
        // A window title that is blank or only whitespace is taken from the path instead, and that
        // title is then used to preprocess the path and read its captions.
        var windowTitle = recordedTitle.Trim().Length == 0 ? XPathReader.WindowTitleFromXPath(xpath) : recordedTitle;
        var skeleton = PiiScrubber.ScrubPii(XPathReader.PreprocessXPath(xpath, windowTitle));
        var (controlCaption, placeCaption) = XPathReader.PathCaptions(xpath, windowTitle);
        // Both captions are scrubbed. Only the place caption passes through UsableCaption here;
        // the control caption does so later, when the signature is chosen.
        return new PathReading(windowTitle, skeleton, PiiScrubber.ScrubPii(controlCaption), Captions.UsableCaption(PiiScrubber.ScrubPii(placeCaption)));
    }

    /// <summary>
    /// The comparison ignores case by lowering the event type, so "TypeInto" and "TYPEINTO" both
    /// match.
    /// </summary>
    private static bool IsTypeInto(string eventType) => string.Equals(eventType.ToLowerInvariant(), TypeIntoEvent, StringComparison.Ordinal);

    /// <summary>Отбрасывает эмодзи в значениях столбца.</summary>
    private static StringColumn StripEmoji(StringColumn column, CancellationToken cancellationToken) =>
        MapValues(column, EmojiStripper.Strip, cancellationToken);

    /// <summary>Применяет функцию к значениям столбца.</summary>
    private static StringColumn MapValues(StringColumn column, Func<string, string> function, CancellationToken cancellationToken) =>
        DistinctRows.Of(cancellationToken, column).Map(row => function(column[row]));
}
