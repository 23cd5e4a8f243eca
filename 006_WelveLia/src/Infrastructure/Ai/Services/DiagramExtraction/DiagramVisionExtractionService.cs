/*
 * Rebuilds a process map from an encoded raster diagram by asking a vision-capable LLM several
 * narrow questions and stitching the answers together. ExtractAsync decodes the image and gets an
 * overview from a downscaled copy. It then collects nodes tile by tile, merges them, assigns lanes
 * from pixel bands, collects edges column by column and attaches unlinked data artifacts before
 * handing everything to DiagramMapAssembler. Every model call goes through CallAsync, which
 * retries and yields null rather than throwing for ordinary failures. Cancellation is rethrown at
 * each level, while any other exception ends in a logged null result.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using WelveLia.AI.Services;
using WelveLia.Application.DTOs.AiWizard;
using WelveLia.Infrastructure.Ai.Services.ImageExtraction;
using SkiaSharp;

namespace WelveLia.Infrastructure.Ai.Services.DiagramExtraction;

/// <summary>
/// Reconstructs a BPMN/flowchart diagram from a raster image with a multimodal LLM. The
/// model is shown the diagram one tile at a time so small elements survive the
/// downscale; node tiles are merged, edges are filtered to the nodes of their column, and swimlane
/// bands recovered by pixel analysis replace the model-guessed lane boundaries. When tiling
/// finds no nodes, the whole diagram is extracted in a single pass instead.
/// </summary>
public sealed class DiagramVisionExtractionService
{
    /// <summary>
    /// Size limit passed to every render of the full image, a tile or a column before it is sent to
    /// the model.
    /// </summary>
    private const int ModelMaxSide = 1536;
    /// <summary>
    /// The preferred tile size, tile overlap and tile cap are passed straight to BuildGridTiles for
    /// the node pass.
    /// </summary>
    private const int TilePreferredSize = 1900;
    private const int TileOverlap = 240;
    private const int MaxTiles = 16;
    private const int MaxOutputTokens = 6000;
    /// <summary>
    /// Used twice: as the retry count inside CallAsync and as the number of consecutive empty tiles
    /// that stops the node pass early.
    /// </summary>
    private const int MaxAttempts = 3;
    private const double CallTemperature = 0.3;

    /// <summary>
    /// Shared system message for every call: it demands bare JSON matching the schema and labels
    /// copied verbatim.
    /// </summary>
    private const string SystemPrompt =
        """
        Ты — эксперт по нотации BPMN 2.0, блок-схемам и точному распознаванию бизнес-диаграмм. Отвечай строго JSON по схеме, без markdown и пояснений. Подписи переноси ДОСЛОВНО, ничего не выдумывай.
        """;

    /// <summary>
    /// Asks only for the diagram verdict, pool title and ordered lanes, and tells the model to
    /// answer true when in doubt, so a doubtful image still reaches the node pass.
    /// </summary>
    private const string OverviewPrompt =
        """
        Определи, изображена ли здесь диаграмма процесса: BPMN или блок-схема со связанными шагами, событиями или решениями.
        Дорожки (swimlanes) и пул необязательны: диаграмма без дорожек тоже является диаграммой процесса.
        Фотографии, предметные иллюстрации, логотипы и декоративные картинки без структуры процесса — не диаграммы процесса.
        При сомнении сохраняй изображение для дальнейшего распознавания: is_process_diagram=true.
        Верни ТОЛЬКО:
        - is_process_diagram: true для диаграммы процесса, false для изображения без процесса;
        - pool_title: заголовок процесса/пула, если он есть;
        - lanes: список ВСЕХ горизонтальных дорожек сверху вниз — id, title (подпись слева, дословно), order с нуля;
          если дорожек нет, верни пустой список.
        Для изображения без процесса верни is_process_diagram=false и lanes=[]; не придумывай процесс или дорожки.
        Узлы и связи НЕ возвращай.
        """;

    /// <summary>
    /// Coordinates come back in the tile's own pixels and host_id refers to ids within the same
    /// tile, which is why RunTileNodesAsync rescales boxes and prefixes both ids.
    /// </summary>
    private const string TileNodesPrompt =
        """
        Это ФРАГМЕНТ большой BPMN-диаграммы (часть дорожек). Верни ВСЕ узлы, видимые на фрагменте, даже обрезанные краем.
        Для каждого узла: id (уникальный в пределах фрагмента), type, label (дословно), bbox в пикселях ЭТОГО фрагмента (x,y,width,height).
        Палитра type:
          - задачи: task (по умолчанию); userTask/serviceTask/manualTask/scriptTask — только при явной иконке;
          - шлюзы: gateway_xor (X), gateway_parallel (+), gateway_or (кружок O), gateway_eventbased;
          - старт: start_event_none/_message/_timer; конец: end_event_none/_message/_terminate;
          - промежуточные: intermediate_event_throw_message/_catch_message/_throw_link/_catch_link;
          - граничные: boundary_event_message/timer/none, boundary_non_interrupting_event_message/timer;
          - данные: dataObject (листок-документ), dataStorage (цилиндр); под-процесс: sub_process; ссылка: callActivity.
        Контроли (оранжевые пунктирные кружки на границе задач, напр. «К.06(01).03.01.09[1000].00001»):
        type=boundary_non_interrupting_event_none (или _timer при значке часов), host_id=id задачи-носителя в этом фрагменте, marker=код.
        НЕ возвращай дорожки и связи.
        """;

    /// <summary>
    /// Asks for lanes, nodes with lane_id, and edges in one answer; it is used only by the
    /// single-pass fallback.
    /// </summary>
    private const string SinglePassPrompt =
        """
        Это диаграмма процесса BPMN в горизонтальных дорожках (swimlanes). Перенеси её в JSON ПОЛНОСТЬЮ.
        - pool_title: заголовок пула; lanes: ВСЕ дорожки сверху вниз (id, title дословно, order с нуля).
        - nodes: каждый узел — id, type, label (дословно), lane_id, bbox в пикселях изображения (x,y,width,height).
          type по умолчанию task; шлюзы gateway_xor/gateway_parallel/gateway_or; события start_event_*/end_event_*/intermediate_event_*;
          граничные boundary_*; данные dataObject/dataStorage; ссылка callActivity. Контроли (оранжевые пунктирные кружки на
          границе задач) — boundary_non_interrupting_event_none/_timer, host_id=id задачи, marker=код.
        - edges: КАЖДАЯ стрелка — from, to, type (sequence|message|association|data), label при наличии.
        Ничего не выдумывай и не пропускай.
        """;

    /// <summary>
    /// RunEdgesAsync appends a per-column node list to this text, so the model can only name ids
    /// that already exist.
    /// </summary>
    private const string EdgesPrompt =
        """
        Это полная диаграмма процесса (уменьшена). Ниже — список её узлов с id, подписью и центром.
        Верни ВСЕ связи-стрелки между узлами (edges): from, to (используй ТОЛЬКО id из списка),
        type (sequence — сплошная стрелка; message — пунктир между дорожками; association/data — пунктир к данным), label при наличии.
        У каждого шлюза есть минимум один вход и один выход; прослеживай линии до конца. Не выдумывай узлы.
        """;

    /// <summary>
    /// Each schema is a named JSON schema handed to CompleteStructured. Here only
    /// is_process_diagram and lanes are required, so pool_title may be missing.
    /// </summary>
    private const string OverviewSchema =
        """
        {
          "name": "diagram_overview",
          "schema": {
            "type": "object",
            "properties": {
              "is_process_diagram": { "type": "boolean" },
              "pool_title": { "type": "string" },
              "lanes": {
                "type": "array",
                "items": {
                  "type": "object",
                  "properties": {
                    "id": { "type": "string" },
                    "title": { "type": "string" },
                    "order": { "type": "integer" }
                  },
                  "required": ["id", "title", "order"]
                }
              }
            },
            "required": ["is_process_diagram", "lanes"]
          }
        }
        """;

    /// <summary>
    /// Boxes are flat x/y/width/height fields rather than a nested bbox object; host_id and marker
    /// are optional and used only for boundary controls.
    /// </summary>
    private const string NodesSchema =
        """
        {
          "name": "diagram_nodes",
          "schema": {
            "type": "object",
            "properties": {
              "nodes": {
                "type": "array",
                "items": {
                  "type": "object",
                  "properties": {
                    "id": { "type": "string" },
                    "type": { "type": "string" },
                    "label": { "type": "string" },
                    "x": { "type": "number" },
                    "y": { "type": "number" },
                    "width": { "type": "number" },
                    "height": { "type": "number" },
                    "host_id": { "type": "string" },
                    "marker": { "type": "string" }
                  },
                  "required": ["id", "type", "label", "x", "y", "width", "height"]
                }
              }
            },
            "required": ["nodes"]
          }
        }
        """;

    /// <summary>
    /// Union of the overview, node and edge shapes, with the addition of lane_id per node, for the
    /// one-call fallback.
    /// </summary>
    private const string FullSchema =
        """
        {
          "name": "diagram_full",
          "schema": {
            "type": "object",
            "properties": {
              "pool_title": { "type": "string" },
              "lanes": {
                "type": "array",
                "items": {
                  "type": "object",
                  "properties": {
                    "id": { "type": "string" },
                    "title": { "type": "string" },
                    "order": { "type": "integer" }
                  },
                  "required": ["id", "title", "order"]
                }
              },
              "nodes": {
                "type": "array",
                "items": {
                  "type": "object",
                  "properties": {
                    "id": { "type": "string" },
                    "type": { "type": "string" },
                    "label": { "type": "string" },
                    "lane_id": { "type": "string" },
                    "x": { "type": "number" },
                    "y": { "type": "number" },
                    "width": { "type": "number" },
                    "height": { "type": "number" },
                    "host_id": { "type": "string" },
                    "marker": { "type": "string" }
                  },
                  "required": ["id", "type", "label", "x", "y", "width", "height"]
                }
              },
              "edges": {
                "type": "array",
                "items": {
                  "type": "object",
                  "properties": {
                    "id": { "type": "string" },
                    "from": { "type": "string" },
                    "to": { "type": "string" },
                    "type": { "type": "string" },
                    "label": { "type": "string" }
                  },
                  "required": ["from", "to", "type"]
                }
              }
            },
            "required": ["lanes", "nodes", "edges"]
          }
        }
        """;

    /// <summary>
    /// Edges only; id and label are optional, while from, to and type are required.
    /// </summary>
    private const string EdgesSchema =
        """
        {
          "name": "diagram_edges",
          "schema": {
            "type": "object",
            "properties": {
              "edges": {
                "type": "array",
                "items": {
                  "type": "object",
                  "properties": {
                    "id": { "type": "string" },
                    "from": { "type": "string" },
                    "to": { "type": "string" },
                    "type": { "type": "string" },
                    "label": { "type": "string" }
                  },
                  "required": ["from", "to", "type"]
                }
              }
            },
            "required": ["edges"]
          }
        }
        """;

    private readonly ILLMService _llmService;
    private readonly DiagramMapAssembler _assembler;
    private readonly ILogger<DiagramVisionExtractionService> _logger;

    public DiagramVisionExtractionService(
        ILLMService llmService,
        DiagramMapAssembler assembler,
        ILogger<DiagramVisionExtractionService> logger)
    {
        _llmService = llmService;
        _assembler = assembler;
        _logger = logger;
    }

    /// <summary>
    /// Returns null for images the overview rejects, when neither tiling nor the single pass finds
    /// nodes, and on any failure other than cancellation.
    /// </summary>
    public async Task<ProcessMapDto?> ExtractAsync(
        DiagramImage image,
        string sourceFileName,
        long sourceDocumentId,
        CancellationToken ct = default)
    {
        try
        {
            // Decode yields null for unreadable bytes. The throw sends that case to the warning
            // branch below, and the bitmap is disposed only after every pass has finished.
            using var source = SKBitmap.Decode(image.Content)
                               ?? throw new InvalidDataException("Не удалось декодировать изображение");

            // Image sanity: a downscaled overview decides whether this is a diagram at all.
            var overview = await RunOverviewAsync(source, ct);
            ct.ThrowIfCancellationRequested();
            // A null overview, meaning every attempt failed, is treated like a possible diagram;
            // only an explicit false skips the image.
            if (overview?.IsProcessDiagram == false)
            {
                _logger.LogInformation("Skipping non-process image {Source} of {FileName}",
                    image.Source, sourceFileName);
                return null;
            }

            var nodes = await RunTileNodesAsync(source, ct);
            // An empty tile pass triggers one whole-image call whose boxes are already mapped back
            // to source pixels.
            if (nodes.Count == 0)
            {
                _logger.LogInformation("Vision tiling found no nodes for {Source} of {FileName}; falling back to single pass",
                    image.Source, sourceFileName);
                var single = await RunSinglePassAsync(source, ct);
                // The null-conditional comparison is false when single is null, so a failed
                // fallback returns null instead of an empty map.
                return single?.Nodes.Count > 0
                    ? _assembler.Assemble(single!, sourceFileName, sourceDocumentId)
                    : null;
            }

            // Merging comes first because lane assignment and the edge prompts both work on the
            // final node set and ids.
            nodes = DiagramNodeMerger.MergeAndReassign(nodes);
            // ResolveLanes overwrites each node's LaneId; the tile pass never asks for one.
            var lanes = ResolveLanes(source, nodes, overview);
            var edges = await RunEdgesAsync(source, nodes, ct);
            // Appends synthetic association edges to the same list that goes into the result.
            LinkOrphanArtifacts(nodes, edges);

            // PoolTitle stays null when the overview failed or had no title.
            var merged = new VisionDiagramResult { PoolTitle = overview?.PoolTitle, Lanes = lanes, Nodes = nodes, Edges = edges };
            var map = _assembler.Assemble(merged, sourceFileName, sourceDocumentId);
            _logger.LogInformation(
                "Vision tiling for {FileName} ({Source}): {Lanes} lanes, {Nodes} nodes, {Edges} edges",
                sourceFileName, image.Source, lanes.Count, nodes.Count, edges.Count);
            return map;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so callers see cancellation rather than a null map that looks like "no
            // diagram".
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to extract diagram from image {Source} of {FileName}",
                image.Source, sourceFileName);
            return null;
        }
    }

    /// <summary>Whole diagram downscaled to the model limit: title plus the list of lanes.</summary>
    private async Task<VisionDiagramResult?> RunOverviewAsync(SKBitmap source, CancellationToken ct)
    {
        // Only the rendered PNG is used; the overview returns no coordinates, so no mapping back
        // is needed.
        var scaled = DiagramRegionRenderer.RenderFull(source, ModelMaxSide);
        return await CallAsync<VisionDiagramResult>(OverviewPrompt, OverviewSchema, scaled.Png, ct);
    }

    /// <summary>Baseline extraction of the whole diagram in one call (used only when tiling finds nothing).</summary>
    private async Task<VisionDiagramResult?> RunSinglePassAsync(SKBitmap source, CancellationToken ct)
    {
        var rendered = DiagramRegionRenderer.RenderFull(source, ModelMaxSide);
        var result = await CallAsync<VisionDiagramResult>(SinglePassPrompt, FullSchema, rendered.Png, ct);
        if (result?.Nodes.Count > 0)
        {
            foreach (var n in result.Nodes)
            {
                n.X = rendered.ToSourceX(n.X);
                n.Y = rendered.ToSourceY(n.Y);
                // Scale is rendered pixels per source pixel: at 0.5, a box 100 px wide in the
                // model's image becomes 200 px in the source.
                n.Width /= rendered.Scale;
                n.Height /= rendered.Scale;
            }
        }
        return result;
    }

    /// <summary>Node pass: every grid tile is processed and its boxes mapped into source pixels.</summary>
    private async Task<List<VisionNode>> RunTileNodesAsync(SKBitmap source, CancellationToken ct)
    {
        var tiles = DiagramRegionRenderer.BuildGridTiles(source.Width, source.Height,
            TilePreferredSize, TileOverlap, MaxTiles);
        var collected = new List<VisionNode>();
        // Counts tiles in a row whose call failed or returned no nodes.
        var consecutiveFailures = 0;

        for (var i = 0; i < tiles.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var rendered = DiagramRegionRenderer.RenderRegion(source, tiles[i], ModelMaxSide);
            var tileResult = await CallAsync<VisionNodesResponse>(TileNodesPrompt, NodesSchema, rendered.Png, ct);

            if (tileResult?.Nodes is not { Count: > 0 } nodes)
            {
                consecutiveFailures++;
                // Stops only while nothing has been collected. With MaxAttempts 3, three empty
                // tiles at the start end the pass, which leads to the single-pass fallback. Once
                // any tile has yielded nodes, later empty tiles are just skipped.
                if (consecutiveFailures >= MaxAttempts && collected.Count == 0)
                {
                    _logger.LogInformation("Aborting tiling after {Failures} consecutive empty tile responses", consecutiveFailures);
                    break;
                }
                continue;
            }
            // A productive tile resets the streak, so only an unbroken run of empty tiles can end
            // the pass.
            consecutiveFailures = 0;

            foreach (var node in tileResult.Nodes)
            {
                node.X = rendered.ToSourceX(node.X);
                node.Y = rendered.ToSourceY(node.Y);
                node.Width /= rendered.Scale;
                node.Height /= rendered.Scale;
                if (!string.IsNullOrEmpty(node.HostId))
                {
                    // Prefixed the same way as node ids, so "n2" from tile 3 still points to the
                    // node that is now "t3_n2".
                    node.HostId = $"t{i}_{node.HostId}"; // host refs are tile-local like node ids
                }
                // Ids such as "n1" repeat across tiles; "t0_n1" and "t5_n1" stay distinct until
                // the merger reconciles them.
                node.Id = $"t{i}_{node.Id}";
                collected.Add(node);
            }
        }
        return collected;
    }

    /// <summary>
    /// Edge pass: whole diagram in horizontal column tiles (edges cross lane lines). Only
    /// edges between distinct nodes of the same column are kept, each pair once.
    /// </summary>
    private async Task<List<VisionEdge>> RunEdgesAsync(SKBitmap source, List<VisionNode> nodes, CancellationToken ct)
    {
        // The literals 2400 and 400 are passed as-is to BuildColumns to slice the image into
        // columns.
        var columns = DiagramRegionRenderer.BuildColumns(source.Width, source.Height, 2400, 400);
        var edges = new List<VisionEdge>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var column in columns)
        {
            ct.ThrowIfCancellationRequested();
            // Membership is decided by box centre, inclusive at both edges, so a node whose centre
            // falls inside several columns is listed for each of them.
            var inColumn = nodes.Where(n => CenterX(n) >= column.Left && CenterX(n) <= column.Right).ToList();
            // With fewer than two nodes there can be no edge between distinct nodes, so the model
            // call is skipped.
            if (inColumn.Count < 2)
            {
                continue;
            }

            var rendered = DiagramRegionRenderer.RenderRegion(source, column, ModelMaxSide);
            var sb = new StringBuilder();
            foreach (var n in inColumn)
            {
                // Converts source-pixel centres into the rendered column image: a centre at x 3000
                // in a column starting at 2000, rendered at scale 0.5, is listed as 500.
                var x = (int)Math.Round((CenterX(n) - column.Left) * rendered.Scale);
                var y = (int)Math.Round((CenterY(n) - column.Top) * rendered.Scale);
                // Produces one line per node, such as t0_n1: "Approve" @(500,120), which the
                // prompt header describes.
                sb.Append(n.Id).Append(": \"").Append(n.Label).Append("\" @(").Append(x).Append(',').Append(y).Append(")\n");
            }
            var prompt = EdgesPrompt + "\n\nУЗЛЫ (id: подпись @(x,y) в пикселях этого изображения):\n" + sb;

            var result = await CallAsync<VisionEdgesResponse>(prompt, EdgesSchema, rendered.Png, ct);
            if (result?.Edges is not { Count: > 0 } part)
            {
                continue;
            }

            // Ids the model invents outside the listed set, and self-loops, are dropped.
            var idsInColumn = inColumn.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
            foreach (var e in result.Edges)
            {
                if (!idsInColumn.Contains(e.From) || !idsInColumn.Contains(e.To) || e.From == e.To)
                {
                    continue;
                }
                // The key is direction-sensitive, so a→b and b→a are both kept. A pair repeated in
                // a later column is ignored, and the first column's type and label win.
                if (seen.Add(e.From + "|" + e.To))
                {
                    edges.Add(e);
                }
            }
        }
        return edges;
    }

    /// <summary>
    /// Box centres decide column membership, the coordinates shown to the model, and artifact
    /// distances.
    /// </summary>
    private static double CenterX(VisionNode node) => node.X + node.Width / 2.0;

    private static double CenterY(VisionNode node) => node.Y + node.Height / 2.0;

    /// <summary>
    /// Data objects and data stores connect to the process by dashed association/data
    /// lines that the per-column edge pass often drops: each artifact left without any
    /// edge is linked to the nearest task by direction-free distance. Already-connected
    /// artifacts keep their model-reported edges untouched; when no tasks exist the
    /// artifacts are left as they are.
    /// </summary>
    public static void LinkOrphanArtifacts(List<VisionNode> nodes, List<VisionEdge> edges)
    {
        // Collects every id that appears as either end of any edge.
        var connected = edges.SelectMany(e => new[] { e.From, e.To }).ToHashSet(StringComparer.Ordinal);
        // "tasks" here means every non-artifact node, including events and gateways, so any of
        // them can become an artifact's anchor.
        var tasks = nodes.Where(n => !IsArtifactType(n.Type)).ToList();
        if (tasks.Count == 0)
        {
            return;
        }

        foreach (var node in nodes)
        {
            if (!IsArtifactType(node.Type) || connected.Contains(node.Id))
            {
                continue;
            }

            VisionNode? nearest = null;
            var best = double.MaxValue;
            foreach (var task in tasks)
            {
                var dx = CenterX(task) - CenterX(node);
                var dy = CenterY(task) - CenterY(node);
                // Squared distance is enough for comparing candidates; on a tie the earlier node
                // in list order is kept.
                var distance = dx * dx + dy * dy;
                if (distance < best)
                {
                    best = distance;
                    nearest = task;
                }
            }
            if (nearest is not null)
            {
                // The new edge runs from the anchor to the artifact, and its id is the artifact id
                // with an "auto_" prefix.
                edges.Add(new VisionEdge { Id = "auto_" + node.Id, From = nearest.Id, To = node.Id, Type = "association" });
                connected.Add(node.Id);
            }
        }
    }

    /// <summary>
    /// Matches any type containing "data" in any case, such as dataObject and dataStorage.
    /// </summary>
    private static bool IsArtifactType(string type) =>
        !string.IsNullOrEmpty(type) && type.Contains("data", StringComparison.OrdinalIgnoreCase);

    /// <summary>Swimlane bands found by pixel analysis, named from overview titles in order.</summary>
    private static List<VisionLane> ResolveLanes(SKBitmap source, List<VisionNode> nodes, VisionDiagramResult? overview)
    {
        // The 0.5 is passed unchanged to DetectLaneBands; the bands it returns are (Top, Bottom)
        // pixel ranges used below.
        var bands = DiagramRegionRenderer.DetectLaneBands(source, 0.5);
        // Overview lanes are sorted by their Order and reduced to titles; the list is empty when
        // the overview failed.
        var titles = overview?.Lanes.OrderBy(l => l.Order).Select(l => l.Title).ToList() ?? [];

        var lanes = new List<VisionLane>();

        // Detected bands fix the number of lanes and titles pair with them by position. With 4
        // bands and 3 titles, the fourth lane gets a numbered default name; surplus titles are
        // dropped.
        if (bands.Count > 0)
        {
            for (var i = 0; i < bands.Count; i++)
            {
                lanes.Add(new VisionLane { Id = $"lane{i}", Title = LaneTitle(titles, i), Order = i });
            }
            foreach (var node in nodes)
            {
                // A node goes to the band containing its vertical centre, or to the closest band
                // when the centre falls between or beyond them.
                node.LaneId = $"lane{NearestBandIndex(bands, node.Y + node.Height / 2.0)}";
            }
        }
        else if (titles.Count > 0)
        {
            for (var i = 0; i < titles.Count; i++)
            {
                lanes.Add(new VisionLane { Id = $"lane{i}", Title = titles[i], Order = i });
            }
            // Without bands the height is split evenly: 1200 px and 3 titles give 400 px per lane,
            // so a centre at y 850 goes to lane2. The clamp keeps centres outside the image in
            // range.
            var guess = source.Height / (double)titles.Count;
            foreach (var node in nodes)
            {
                var index = Math.Clamp((int)((node.Y + node.Height / 2.0) / guess), 0, titles.Count - 1);
                node.LaneId = $"lane{index}";
            }
        }
        else
        {
            // With neither bands nor titles, every node goes into one lane named after the pool
            // title, or a default name.
            lanes.Add(new VisionLane { Id = "lane0", Title = overview?.PoolTitle ?? "Процесс", Order = 0 });
            foreach (var node in nodes)
            {
                node.LaneId = "lane0";
            }
        }
        return lanes;
    }

    private static string LaneTitle(IReadOnlyList<string> titles, int index) =>
        index < titles.Count && !string.IsNullOrWhiteSpace(titles[index])
            ? titles[index]
            : $"Дорожка {index + 1}";

    /// <summary>
    /// The first band whose inclusive range contains y wins, so a y on a shared boundary goes to
    /// the upper band. Otherwise the band with the smallest gap wins: with bands (0,300) and
    /// (320,600), y 310 is 10 from each and the earlier one, index 0, is chosen.
    /// </summary>
    private static int NearestBandIndex(IReadOnlyList<(int Top, int Bottom)> bands, double y)
    {
        for (var i = 0; i < bands.Count; i++)
        {
            if (y >= bands[i].Top && y <= bands[i].Bottom)
            {
                return i;
            }
        }
        var best = 0;
        var bestDistance = double.MaxValue;
        for (var i = 0; i < bands.Count; i++)
        {
            // Here y is outside the band, so it is either above Top or below Bottom, and the gap
            // is measured to the nearer edge.
            var distance = y < bands[i].Top ? bands[i].Top - y : y - bands[i].Bottom;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        return best;
    }

    private async Task<T?> CallAsync<T>(string prompt, string schema, byte[] imageData, CancellationToken ct)
        where T : class
    {
        // The same output cap and temperature go with every call.
        var options = new Dictionary<string, object>
        {
            ["max_output_tokens"] = MaxOutputTokens,
            ["temperature"] = CallTemperature
        };

        // Both a null result and an exception use up an attempt; retries follow one another with
        // no delay.
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                var result = await _llmService.CompleteStructured<T>(prompt,
                    SystemPrompt, schema, options, ct, imageData);
                // Checks the token again after the await, so a result that arrives after
                // cancellation is not used.
                ct.ThrowIfCancellationRequested();
                if (result is not null)
                {
                    return result;
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Vision call failed (attempt {Attempt}/{Max})", attempt, MaxAttempts);
            }
        }
        // All attempts failed; callers treat null as an empty answer rather than an error.
        return null;
    }
}
