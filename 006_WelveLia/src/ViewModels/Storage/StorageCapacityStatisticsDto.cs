/*
 * Immutable record pairing a total storage figure with the amount used.
 */
namespace WelveLia.ViewModels.Storage;

public record StorageCapacityStatisticsDto(long Total, long Used);
