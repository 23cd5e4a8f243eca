using WelveLia.Domain.TaskRecorder.Enums;

namespace WelveLia.Models.Responses.TaskRecorder;

/// <summary>
/// プロセス名検証結果
/// </summary>
/// <param name="IsValid">単体検証が通過したか</param>
/// <param name="HasDuplicate">重複が見つかったか</param>
/// <param name="HasConflicts">競合が見つかったか</param>
/// <param name="NormalizedProcessName">正規化済みプロセス名</param>
/// <param name="Error">単体エラー</param>
/// <param name="Conflicts">重複・競合結果</param>
public record ProcessNameValidationResult(
    bool IsValid,
    bool HasDuplicate,
    bool HasConflicts,
    string? NormalizedProcessName = null,
    ValidationDetail? Error = null,
    IReadOnlyList<ConflictInfo>? Conflicts = null
);

/// <summary>
/// 検証エラー詳細
/// </summary>
/// <param name="ErrorCode">エラーコード</param>
/// <param name="InvalidCharacterPositions">不正文字の位置</param>
/// <param name="Parameters">i18n用パラメータ</param>
public record ValidationDetail(
    WorkingProgramValidationErrorType ErrorCode,
    IReadOnlyList<int> InvalidCharacterPositions,
    Dictionary<string, object>? Parameters = null
);

/// <summary>
/// プロセス名競合情報
/// </summary>
public record ConflictInfo(
    int ProgramId,
    string ProcessName,
    int ProgramSearchOption
);

/// <summary>
/// 汎用検証結果
/// </summary>
public record ValidationResult(
    bool IsValid,
    ValidationDetail? Error = null
);

/// <summary>
/// URL 正規化・検証結果
/// </summary>
/// <param name="IsValid">検証を通過したか</param>
/// <param name="NormalizedUrl">正規化済み URL</param>
/// <param name="Error">検証失敗時の詳細</param>
public record UrlValidationResult(
    bool IsValid,
    string? NormalizedUrl = null,
    ValidationDetail? Error = null
);
