using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace WelveLia.Migrations.PSDatabase
{
    public partial class RestoreAiAssistantProviderSettings : Migration
    {
    }
}
