namespace WelveLia.Migrations.PSDatabase
{
	using global::WelveLia.Infrastructure.Persistence.Context;
	using Microsoft.EntityFrameworkCore.Infrastructure;
	using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20231203182446_AddedPropertyTableToModel")]
    public partial class AddedPropertyTableToModel : Migration
    {
    }
}
