namespace WelveLia.Migrations.PSDatabase
{
	using global::WelveLia.Infrastructure.Persistence.Context;
	using Microsoft.EntityFrameworkCore.Infrastructure;
	using Microsoft.EntityFrameworkCore.Migrations;

    public partial class AddedPropertyTableToModel : Migration
    {
    }
}
