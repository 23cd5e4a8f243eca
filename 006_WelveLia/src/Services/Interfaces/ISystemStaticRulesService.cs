/*
 * Contract for reading a rules DTO and read-only string lists of notations, default directories
 * and features.
 */
using WelveLia.ViewModels;

namespace WelveLia.Services.Interfaces;

public interface ISystemStaticRulesService
{
    SystemStaticRulesDto Get();
    IReadOnlyList<string> GetNotations();
    IReadOnlyList<string> GetDefaultDirectories();
    IReadOnlyList<string> GetPropertyFeatures();
    IReadOnlyList<string> GetNotationsFeature();
    IReadOnlyList<string> GetFeatures();
}
