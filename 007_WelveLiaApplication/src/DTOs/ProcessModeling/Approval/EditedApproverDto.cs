namespace WelveLia.Application.DTOs.ProcessModeling.Approval;

/// <summary>
///     Reprezentuje upraveného schvaľovateľa fázy.
/// </summary>
public sealed record EditedApproverDto
{
    /// <summary>
    ///     Identifikátor schvaľovateľa.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    ///     Poradie schvaľovateľa.
    /// </summary>
    public ushort Order { get; init; }

    /// <summary>
    ///     Identifikátory zástupcov schvaľovateľa.
    /// </summary>
    public List<Guid> Deputies { get; init; } = [];
}
