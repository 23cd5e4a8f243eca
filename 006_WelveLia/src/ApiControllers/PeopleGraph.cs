namespace WelveLia.ApiControllers;

/// <summary>
/// Человек в графе взаимодействий выбранного бизнес-процесса.
/// </summary>
public sealed record PeopleGraphNodeDto(
    string Key,
    string DisplayName,
    string? Position,
    string? Department,
    bool IsResolved,
    bool IsBot,
    int EventCount,
    int CaseCount,
    string? PrimaryRole,
    int OtherRolesCount,
    bool RoleAmbiguous,
    bool IsUnknownRoleBucket);

/// <summary>
/// Связь handover-of-work: работа перешла от FromKey к ToKey, Count — число таких переходов.
/// </summary>
public sealed record PeopleGraphHandoverEdgeDto(string FromKey, string ToKey, int Count);
