/*
 * Gives this Entity Framework Core migration an explicit, empty parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace WelveLia.Migrations.PSDatabase;

public partial class RemoveEventLogFromAuditArchivingSettings : Migration {
	/// <summary>
	/// Only the implicit base Migration constructor runs here.
	/// </summary>
	public RemoveEventLogFromAuditArchivingSettings() { }
}
