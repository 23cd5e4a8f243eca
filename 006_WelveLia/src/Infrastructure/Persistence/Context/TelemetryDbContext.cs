using Microsoft.EntityFrameworkCore;
using WelveLia.Domain.Core.Telemetry.Entities;
using WelveLia.Infrastructure.Persistence.Configuration;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace WelveLia.Infrastructure.Persistence.Context;

/// <summary>
/// Represents a database context for telemetry-related data in the WelveLia infrastructure, providing access to telemetry entities such as user actions, license events, UI settings, application versions, and TTV (Time to Value) milestones.
/// </summary>
public class TelemetryDbContext: DbContext
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TelemetryDbContext"/> class, which manages telemetry-related data
    /// in the WelveLia infrastructure.
    /// </summary>
    /// <param name="options">The options to be used by the <see cref="DbContext"/>, containing the database configuration and
    /// connection information for the telemetry context.</param>
    public TelemetryDbContext(DbContextOptions<TelemetryDbContext> options) : base(options) { }


    /// <summary>
    /// Represents a collection of user actions tracked within the application, exposing operations to query, add, or
    /// modify user action records associated with the <see cref="TelemetryDbContext"/>.
    /// </summary>
    public DbSet<UserAction> UserActions { get; set; }

    /// <summary>
    /// Represents a collection of license events tracked within the application, exposing operations to query, add, or
    /// modify license event records associated with the <see cref="TelemetryDbContext"/>.
    /// </summary>
    public DbSet<LicenseEvent> LicenseEvents { get; set; }

    /// <summary>
    /// Represents a collection of user settings tracked within the application, exposing operations to query, add, or
    /// modify user settings records associated with the <see cref="TelemetryDbContext"/>.
    /// </summary>
    public DbSet<UserUiSettings> UserUiSettings { get; set; }

    /// <summary>
    /// Represents a collection of application versions tracked within the application, exposing operations to query, add
    /// or modify application version records associated with the <see cref="TelemetryDbContext"/>.
    /// </summary>
    public DbSet<VersionLog> VersionLogs { get; set; }

    /// <summary>
    /// Gets or sets the collection of TTV (Time to Value) milestones associated with the current context.  This property
    /// can be used to query, add, update, or remove TTV milestone records.
    /// </summary>
    public DbSet<TtvMilestone> TtvMilestones { get; set; }

    /// <summary>
    /// Gets or sets the collection of telemetry entities tracked within the application, exposing operations to query, add,
    /// or modify telemetry records associated with the <see cref="TelemetryDbContext"/>.
    /// </summary>
    public DbSet<Domain.Core.Telemetry.Entities.Telemetry> Telemetry { get; set; }


    /// <summary>
    /// Gets or sets the set of external API metrics tracked by the telemetry context.
    /// </summary>
    public DbSet<ExternalApiMetric> ExternalApiMetrics { get; set; }


    /// <summary>
    /// Gets or sets the set of aggregated metrics grouped by quarter.
    /// </summary>
    public DbSet<MetricsQuarter> MetricsQuarters { get; set; }

    /// <summary>
    /// Configures the model for the DbContext.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Every entity below lands in the telemetry schema unless it names its own schema.
        modelBuilder.HasDefaultSchema(SchemaNames.Telemetry);
        // Composite key, so each entity can hold only one row per milestone type.
        modelBuilder.Entity<TtvMilestone>().HasKey(milestone => new { milestone.EntityId, milestone.MilestoneType });

        modelBuilder.Entity<UserUiSettings>(x =>
        {
            x.HasIndex(s => s.UserId);
        });

        modelBuilder.Entity<UserAction>(x =>
        {
            x.HasKey(p => p.Id);
            x.Property(p => p.ActionName).IsRequired().HasMaxLength(100);
            x.Property(p => p.ClientId).IsRequired().HasMaxLength(32);
            x.Property(p => p.UserHash).IsRequired().HasMaxLength(64);
            x.Property(p => p.UpdatedOn).IsRequired();
            x.Property(p => p.Count).HasDefaultValue(0);
            // One counter row per client, user hash and action name; repeat actions must update
            // this row rather than insert a new one.
            x.HasIndex(p => new { p.ClientId, p.UserHash, p.ActionName }).IsUnique();
        });

        modelBuilder.Entity<LicenseEvent>(x =>
        {
            x.HasKey(p => p.Id);
            x.Property(p => p.ClientId).IsRequired().HasMaxLength(32);
            x.Property(p => p.UserHash).IsRequired().HasMaxLength(64);
            x.Property(p => p.LicenseUid).IsRequired().HasMaxLength(256);
            // Supports per-client queries filtered or ordered by OccurredAt; ClientId must lead
            // any query that is to use it.
            x.HasIndex(p => new { p.ClientId, p.OccurredAt });
        });

        modelBuilder.Entity<Domain.Core.Telemetry.Entities.Telemetry>(x =>
        {
            x.HasKey(p => p.Id);
            x.Property(p => p.ActionName).IsRequired().HasMaxLength(100);
            x.Property(p => p.DateModified).IsRequired();
            // Raw SQL default, unlike the HasDefaultValue used for UserAction.Count, so the
            // database supplies 0 when the column is omitted.
            x.Property(p => p.Count).HasDefaultValueSql("(0)");
            // One global row per action name, not split by client or user.
            x.HasIndex(p => p.ActionName).IsUnique();
        });

        modelBuilder.Entity<ExternalApiMetric>(x =>
        {
            // Each endpoint has one row per latency bucket, keyed by its upper bound; LowerBoundMs
            // is stored but is not part of the key.
            x.HasKey(p => new { p.Endpoint, p.UpperBoundMs });
            x.Property(p => p.Endpoint).IsRequired().HasMaxLength(256);
            x.Property(p => p.LowerBoundMs).IsRequired();
            x.Property(p => p.RequestsCount).HasDefaultValue(0L);
            x.Property(p => p.ErrorsCount).HasDefaultValue(0L);
        });

        modelBuilder.Entity<MetricsQuarter>(x =>
        {
            // One aggregate row per year and quarter.
            x.HasKey(p => new { p.Year, p.Quarter });

            // Each snapshot list is stored whole in a single JSON column, not as a separate table.
            x.ComplexCollection<UserActionCounter>(p => p.StartSnapshot, snapshot => snapshot.ToJson());
            x.ComplexCollection<UserActionCounter>(p => p.EndSnapshot, snapshot => snapshot.ToJson());
        });

        base.OnModelCreating(modelBuilder);
    }


}
