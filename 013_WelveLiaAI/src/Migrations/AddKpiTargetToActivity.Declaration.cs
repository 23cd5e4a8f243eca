using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Pgvector;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations
{
    public partial class AddKpiTargetToActivity : Migration
    {
    }
}
