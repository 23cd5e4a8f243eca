/*
 * Immutable record of the upload byte limit, allowed file extensions, maximum level number and
 * feature list.
 */
using System.Collections.Generic;

namespace WelveLia.ViewModels;

public record SystemStaticRulesDto(
    uint UploadMaxLimitBytes, 
    string[] AllowedFileExtensions,
    uint AllowedMaxLevelNumber,
    IReadOnlyList<string> Features);
