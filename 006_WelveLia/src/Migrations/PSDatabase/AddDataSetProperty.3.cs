using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.Infrastructure.Persistence.Context;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
        /// <inheritdoc />
        [DbContext(typeof(PSDatabaseContext))]
        [Migration("20250609113944_AddDataSetProperty")]
        public partial class AddDataSetProperty : Migration
        {
        }
}
