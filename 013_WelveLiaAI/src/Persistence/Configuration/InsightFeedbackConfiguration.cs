/*
 * Maps user feedback on insights, with required user and insight type strings, an optional comment
 * capped at 2000 characters, and the feedback and dismiss reason stored as enum names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.AI.Models.CorporateMemoryLearning;

namespace WelveLia.AI.Persistence.Configuration;

public class InsightFeedbackConfiguration : IEntityTypeConfiguration<InsightFeedback>, IAiEntityConfiguration
{
    public void Configure(EntityTypeBuilder<InsightFeedback> builder)
    {
        builder.ToTable("InsightFeedbacks");
        builder.HasKey(feedback => feedback.Id);
        builder.Property(feedback => feedback.UserId).IsRequired().HasMaxLength(256);
        builder.Property(feedback => feedback.InsightType).IsRequired().HasMaxLength(128);
        builder.Property(feedback => feedback.UserComment).HasMaxLength(2000);
        builder.Property(feedback => feedback.Feedback).HasConversion<string>();
        builder.Property(feedback => feedback.DismissReason).HasConversion<string>();
        // Neither index is unique, so they support lookups by insight type or insight ID but do
        // not limit how many feedback rows an insight can have.
        builder.HasIndex(feedback => feedback.InsightType);
        builder.HasIndex(feedback => feedback.InsightId);
    }
}
