#nullable disable

using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase
{
    public partial class ProcessTransitionMetrics : Migration
    {
    }
}
