/*
 * Two user categories whose explicit values start at one.
 */
using WelveLia.Application.DTOs.Core.Identity;

namespace WelveLia.Services.Interfaces.Core.Identity.Users;

/// <summary>
/// Категория пользователя.
/// </summary>
public enum UserCategory
{
    Admin = 1,
    Ticket = 2
}
