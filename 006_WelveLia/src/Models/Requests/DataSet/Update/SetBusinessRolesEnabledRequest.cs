using System.ComponentModel.DataAnnotations;

namespace WelveLia.Models.Requests.DataSet.Update;

/// <summary>
/// Запрос на включение логики ролей для DataSet.
/// </summary>
public sealed record SetBusinessRolesEnabledRequest
{
    /// <summary>
    /// required forces the client to send the flag instead of it silently becoming false.
    /// </summary>
    public required bool IsEnabled { get; init; }
}
