#pragma warning disable CS8604
#pragma warning disable CS8625

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase;

/// <inheritdoc />
public partial class DirectoriesToCatalogs : Migration
{
}
