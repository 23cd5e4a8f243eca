using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    public partial class AddInsightFeedbackDismissReason : Migration
    {
    }
}
