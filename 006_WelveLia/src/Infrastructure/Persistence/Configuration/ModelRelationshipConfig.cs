/*
 * Maps a relationship between two dynamic fields, keyed by the left and right field pair, plus a
 * many-to-many set of bound fields.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.ProcessModeling.Entities.DynamicTable;

namespace WelveLia.Infrastructure.Persistence.Configuration;

public class ModelRelationshipConfig : IEntityTypeConfiguration<ModelRelationship>
{
    public void Configure(EntityTypeBuilder<ModelRelationship> builder)
    {
        // The anonymous member names only label the parts; the key columns are still LeftFieldId
        // and RightFieldId.
        builder.HasKey(g => new {DynamicField1Id=g.LeftFieldId, DynamicField2Id=g.RightFieldId });
        
        builder
           .HasOne(g => g.LeftField)
           .WithMany(t => t.RelationsFKey)
           .HasForeignKey(t => t.LeftFieldId)
           .HasPrincipalKey( t => t.Id);
        
        // Only this side sets Cascade, so deleting the right field removes its relationships while
        // the left side keeps the default delete behaviour.
        builder
           .HasOne(g => g.RightField)
           .WithMany(t => t.RelationsPKey)
           .HasForeignKey(t => t.RightFieldId)
           .OnDelete(DeleteBehavior.Cascade)
           .HasPrincipalKey(t => t.Id);
        
         builder.HasIndex(p => new { p.LeftFieldId, p.RightFieldId }).IsUnique();
         
         builder
            .HasMany(g => g.BindedFields)
            .WithMany(t => t.BindedRelations);

    }
}
