using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations;
#nullable disable

/// <inheritdoc />
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(WelveLia.Infrastructure.Persistence.Context.PSDatabaseContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20250707081519_AddAccessRoleFlags")]
public partial class AddAccessRoleFlags : Migration
{
}
