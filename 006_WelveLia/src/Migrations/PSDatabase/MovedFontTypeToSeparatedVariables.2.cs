using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240322085452_MovedFontTypeToSeparatedVariables")]
    public partial class MovedFontTypeToSeparatedVariables : Migration
    {
    }
}
