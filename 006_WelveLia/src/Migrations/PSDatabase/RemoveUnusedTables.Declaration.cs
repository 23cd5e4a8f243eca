using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

public partial class RemoveUnusedTables : Migration
{
}
