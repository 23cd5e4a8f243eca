/*
 * Partial Entity Framework Core migration class that holds one permission key as a constant.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace WelveLia.Migrations.PSDatabase;

public partial class RemoveCloudUserProfilePermission : Migration
{
    /// <summary>
    /// Being const, the key text is fixed at compile time.
    /// </summary>
    private const string UserProfilePermissionKey = "permission.core.user-profile.module.view";
}
