/*
 * Sealed records with value equality: a step-sequence variant with its case count and golden-path
 * flag, and a link from a step to a map node with a confidence value.
 */
using System;

namespace WelveLia.ViewModels.Discovery;

public sealed record DiscoveryVariantDto(
    string StepSequence,
    int CaseCount,
    bool IsGoldenPath);

public sealed record DiscoveryEntityLinkDto(
    Guid StepId,
    string StepName,
    Guid MapNodeId,
    double Confidence);
