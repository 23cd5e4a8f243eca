/*
 * Groups import metrics keyed by Guid, with a flag for whether dependencies exist; the defaults
 * are false and empty.
 */
using System;
using System.Collections.Generic;

namespace WelveLia.Application.DTOs.DataSets;

public class DataSetImportMetricWithDependenciesFlag
{
    public bool HasDependencies { get; set; } = false;

    public Dictionary<Guid, DataSetImportMetric> Metrics { get; set; } = new Dictionary<Guid, DataSetImportMetric>();
}
