/*
 * Carries a force-changed flag, a nullable process Guid and an integer process version.
 */
namespace WelveLia.Application.DTOs.ProcessModeling.Properties;
public record SavePropertiesResultDto(
    bool IsNumberForceChanged,
    Guid? ProcessId,
    int ProcessVersion
);
