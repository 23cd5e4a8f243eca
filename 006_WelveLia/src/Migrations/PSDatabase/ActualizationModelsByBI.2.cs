using WelveLia.Infrastructure.Persistence.EfCore.Extentions;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class ActualizationModelsByBI : Migration
    {
    }
}
