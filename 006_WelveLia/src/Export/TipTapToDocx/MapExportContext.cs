/*
 * Carries the inputs for one map export: its nodes and restricted field keys, plus an optional
 * map-property dictionary, connectors, property names and connector links, which callers may leave
 * null.
 */
using System.Collections.Generic;
using WelveLia.Export;

namespace WelveLia.Export.TipTapToDocx;

public sealed record MapExportContext(
    IReadOnlyList<NodeForExport> Nodes,
    IReadOnlyCollection<string> RestrictedFieldKeys,
    IReadOnlyDictionary<string, string>? MapProperties = null,
    IReadOnlyList<NodeForExport>? Connectors = null,
    IReadOnlyDictionary<string, string>? PropertyNames = null,
    IReadOnlyList<ConnectorForExport>? ConnectorLinks = null);
