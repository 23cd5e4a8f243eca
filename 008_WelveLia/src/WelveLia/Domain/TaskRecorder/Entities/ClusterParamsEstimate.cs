/*
 * Immutable minimum and maximum size, maximum gap and count, compared by value.
 */
namespace WelveLia.Domain.TaskRecorder.Entities;

public record ClusterParamsEstimate(int MinSize, int MaxSize, int MaxGap, int Count);
