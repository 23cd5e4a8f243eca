using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using WelveLia.AI.Persistence;

#nullable disable

namespace WelveLia.AI.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AiDbContext))]
    [Migration("20260622155054_AddInsightFeedbackDismissReason")]
    public partial class AddInsightFeedbackDismissReason : Migration
    {
    }
}
