/*
 * Result of a BI export request: accepted, or refused because the process or the sources are
 * missing.
 */
namespace WelveLia.Infrastructure.Ai.BiExports;

public enum BiExportRequestOutcome
{
    Accepted = 0,
    ProcessNotFound = 1,
    NoSources = 2,
}
