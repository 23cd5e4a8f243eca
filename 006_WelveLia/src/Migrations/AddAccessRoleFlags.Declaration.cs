using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations;
#nullable disable

/// <inheritdoc />
public partial class AddAccessRoleFlags : Migration
{
}
