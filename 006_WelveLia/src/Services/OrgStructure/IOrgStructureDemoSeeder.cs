using System;
using System.Threading;
using System.Threading.Tasks;
using WelveLia.AI.Services.Ingestion;
using WelveLia.Services.Interfaces.Core.Identity;

namespace WelveLia.Services.OrgStructure
{
    /// <summary>
    /// Creates an AgentCompetency tree from the demo organization structure
    /// that <see cref="WelveLia.AI.Services.Ingestion.DemoOrgStructure"/>
    /// represents. The hierarchy mirrors the GUIDs embedded in each
    /// fixture and follows the in-code convention used by manual
    /// demo seeders:
    /// the dataset is the row-by-row record (dozens of Positions/People
    /// at the role + person grain); this seeder rolls it up into the
    /// 6-level hierarchy (Unit → Enterprise Group → Business Line →
    /// Value Stream → Company → Organization), where each upper level
    /// is derived once from its children.
    ///
    /// Idempotent: every Save is a keyed upsert and every LinkChild
    /// guards with <c>Any(childId)</c>, so a re-run converges the tree
    /// to the same state without duplicating rows. We trust the
    /// registry's GUIDs as the primary key — no parallel natural-key
    /// lookup table is maintained.
    /// </summary>
    public interface IOrgStructureDemoSeeder
    {
        /// <summary>
        /// Unlike most services here, ct has no default, so every caller must pass a token. The
        /// user id is a Guid here, not the string the licence rule service takes.
        /// </summary>
        Task SeedAsync(DemoOrgStructure org, Guid userId, CancellationToken ct);
    }
}
