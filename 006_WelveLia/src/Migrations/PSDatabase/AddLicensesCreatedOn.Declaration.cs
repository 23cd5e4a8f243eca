using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    /// <summary>
    /// AddLicensesCreatedOn
    /// </summary>
    public partial class AddLicensesCreatedOn : Migration
    {
    }
}
