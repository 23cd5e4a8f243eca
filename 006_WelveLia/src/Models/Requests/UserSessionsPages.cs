/*
 * Session request and response both derive from BasePaginator; the response adds a required array
 * of session DTOs.
 */
using WelveLia.DTOs.Core.Identity;
using WelveLia.ViewModels.Paginator;

namespace WelveLia.Models.Requests;

public sealed class UserSessionsRequest : BasePaginator;

public sealed class UserSessionsResponse : BasePaginator
{
    public required UserSessionDto[] Data { get; init; }
}
