using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using NpgsqlTypes;
using WelveLia.Domain.Foundation;

#nullable disable

namespace WelveLia.AI.Migrations;

/// <inheritdoc />
public partial class ConsolidatePmAiEngineSchema : Migration
{
}
