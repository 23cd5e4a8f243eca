using System;
using System.Collections.Generic;

namespace WelveLia.AI.Models.Comparison;

/// <summary>One proposed task-map change, expressed as a list of classified <see cref="ProposedEdit"/>s
/// scoped to a specific map snapshot. The human reviewer decides whether to
/// apply this; nothing here auto-applies.</summary>
public sealed record MapUpdateProposal(
    Guid MapSnapshotId,
    Guid LogSnapshotId,
    IReadOnlyList<ProposedEdit> Edits);
