/*
 * Immutable result that pairs a license state with the recorder unit it belongs to.
 */
using TaskRecorder.Shared.Enums;

namespace TaskRecorder.Shared.Models;

public record ValidateLicenseResult(LicenseState LicenseState, TaskRecorderUnit TaskRecorderUnit);
