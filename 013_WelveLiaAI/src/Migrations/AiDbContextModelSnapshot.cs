#pragma warning disable 219, 612, 618
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;

namespace WelveLia.AI.Migrations;

/// <summary>
/// Snapshot of the current model shape for the AI DbContext.
/// </summary>
internal partial class AiDbContextModelSnapshot : ModelSnapshot
{
    /// <summary>
    /// Parameterless constructor so EF Core design-time tooling can create the snapshot.
    /// </summary>
    public AiDbContextModelSnapshot()
    {
    }
}
