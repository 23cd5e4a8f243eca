/*
 * Settings record with a single flag for importing child maps.
 */
namespace WelveLia.Models;
public record VisioComparisionSettingsModel(bool ImportChildMaps);
