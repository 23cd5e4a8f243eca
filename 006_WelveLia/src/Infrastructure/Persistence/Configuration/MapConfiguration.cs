/*
 * Maps process maps and their dependent records to the ProcessModeling schema, with Map as the
 * principal. Shares, access requests, favorites and task recorder project links are deleted along
 * with a map row; the DeletedOn query filter only hides a map, so its dependents stay until the
 * row itself is removed. The favorite, share and access request relationships are set from both
 * ends, so edits must keep the two in step.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.Map;
using WelveLia.Domain.ProcessModeling.Entities.Share;
using WelveLia.Domain.TaskRecorder.Entities;

namespace WelveLia.Infrastructure.Persistence.Configuration
{
    public class MapConfiguration : IEntityTypeConfiguration<Map>
    {
        public void Configure(EntityTypeBuilder<Map> builder)
        {
            builder.ToTable("Maps", SchemaNames.ProcessModeling);
            builder.HasKey(m => m.Id);

            // These limits become varchar lengths, so a title over 2000 characters, a notation
            // over 100 or a variant over 50 fails when saved.
            builder.Property(m => m.Title).IsRequired().HasMaxLength(2000);

            builder.Property(m => m.Notation).HasMaxLength(100);
            builder.Property(m => m.NotationVariant).HasMaxLength(50);

            builder.HasMany(m => m.Shares)
                   .WithOne(s => s.Map)
                   .HasForeignKey(s => s.MapId)
                   .OnDelete(DeleteBehavior.Cascade);

            builder.HasMany(m => m.AccessRequests)
                   .WithOne(ar => ar.Map)
                   .HasForeignKey(ar => ar.MapId)
                   .OnDelete(DeleteBehavior.Cascade);

            builder.HasMany(m => m.FavoriteByUsers)
                   .WithOne(f => f.Map)
                   .HasForeignKey(f => f.MapId)
                   .OnDelete(DeleteBehavior.Cascade);

            // Many-to-many link through a join table with no entity class: its rows are a
            // shared-type Dictionary entity, and deleting either a map or a project deletes its
            // link rows.
            builder.HasMany(m => m.TaskRecorderProjects)
                   .WithMany(p => p.ExportedToMaps)
                   .UsingEntity<Dictionary<string, object>>(
                       "MapTaskRecorderProjects",
                       j => j.HasOne<TaskRecorderProject>()
                           .WithMany()
                           .HasForeignKey("TaskRecorderProjectId")
                           .OnDelete(DeleteBehavior.Cascade),
                       j => j.HasOne<Map>()
                           .WithMany()
                           .HasForeignKey("MapId")
                           .OnDelete(DeleteBehavior.Cascade),
                       j =>
                       {
                           // The composite key allows each map and project pair only once, so
                           // linking the same project to a map twice fails on save.
                           j.HasKey("MapId", "TaskRecorderProjectId");
                           j.ToTable("MapTaskRecorderProjects", SchemaNames.ProcessModeling);
                       });

            builder.HasQueryFilter(m => m.DeletedOn == null);
        }
    }

    public class UserFavoriteMapConfiguration : IEntityTypeConfiguration<UserFavoriteMap>
    {
        public void Configure(EntityTypeBuilder<UserFavoriteMap> builder)
        {
            builder.ToTable("UserFavoriteMaps", SchemaNames.ProcessModeling);
            builder.HasKey(p => new { p.UserId, p.MapId });
            builder.HasOne(p => p.Map)
                   .WithMany(p => p.FavoriteByUsers)
                   .HasForeignKey(p => p.MapId)
                   .OnDelete(DeleteBehavior.Cascade);
        }
    }

    public class MapShareConfiguration : IEntityTypeConfiguration<MapShare>
    {
        public void Configure(EntityTypeBuilder<MapShare> builder)
        {
            builder.HasOne(p => p.Map)
                .WithMany(p => p.Shares)
                .HasForeignKey(p => p.MapId)
                .OnDelete(DeleteBehavior.Cascade);

            // A map cannot give the same target the same role twice, though the target may hold
            // different roles; a second row with map 5, role R and the same SharedTo is rejected
            // by this index on save.
            builder.HasIndex(p => new { p.MapId, p.Role, p.SharedTo })
                   .IsUnique();
        }
    }

    public class MapAccessRequestConfiguration : IEntityTypeConfiguration<MapAccessRequest>
    {
        public void Configure(EntityTypeBuilder<MapAccessRequest> builder)
        {
            builder.HasOne(p => p.Map)
                   .WithMany(p => p.AccessRequests)
                   .HasForeignKey(p => p.MapId)
                   .OnDelete(DeleteBehavior.Cascade);

            // One access request per requester, role and map; repeating the same request fails at
            // the database, while asking for a different role is allowed.
            builder.HasIndex(p => new { p.MapId, p.Role, p.RequestedBy })
                   .IsUnique();
        }
    }

}
