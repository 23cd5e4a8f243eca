using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;


namespace WelveLia.Migrations.PSDatabase
{
    /// <inheritdoc />
    public partial class AddExternalLinks : Migration
    {
    }
}
