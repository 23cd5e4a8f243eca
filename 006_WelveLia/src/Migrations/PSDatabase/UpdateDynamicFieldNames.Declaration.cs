using Microsoft.EntityFrameworkCore.Migrations;


#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
public partial class UpdateDynamicFieldNames : Migration
{
}
