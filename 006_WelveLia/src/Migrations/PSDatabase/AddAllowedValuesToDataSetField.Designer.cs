#pragma warning disable 219, 612, 618
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    public partial class AddAllowedValuesToDataSetField : Migration
    {
    }
}
#pragma warning restore 219, 612, 618
