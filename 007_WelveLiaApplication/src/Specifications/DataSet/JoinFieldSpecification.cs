/*
 * Pairs a field of the base data set with the field it joins on.
 */
using WelveLia.Domain.ProcessModeling.Entities.DataSets;

namespace WelveLia.Application.Specifications.DataSet;

public record JoinFieldSpecification(DataSetField BaseFieldName, DataSetField JoinFieldName);
