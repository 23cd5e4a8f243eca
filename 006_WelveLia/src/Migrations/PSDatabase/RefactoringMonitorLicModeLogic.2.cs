using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    [DbContext(typeof(PSDatabaseContext))]
    [Migration("20240117102528_RefactoringMonitorLicModeLogic")]
    public partial class RefactoringMonitorLicModeLogic : Migration
    {
    }
}
