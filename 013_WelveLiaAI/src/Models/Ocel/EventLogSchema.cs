/*
 * Lists the metadata keys, source systems and tiers available in an event log.
 */
namespace WelveLia.AI.Models.Ocel;

using System.Collections.Generic;

public sealed record EventLogSchema(
    IReadOnlyList<string> MetadataKeys,
    IReadOnlyList<string> SourceSystems,
    IReadOnlyList<byte> Tiers);
