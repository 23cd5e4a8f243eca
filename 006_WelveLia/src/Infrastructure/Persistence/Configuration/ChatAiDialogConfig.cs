/*
 * Configures ChatAiMessage rather than the dialog type. Each message belongs to one dialog and is
 * deleted with it, with the foreign key chosen by convention.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WelveLia.Domain.Gpt.Entities;
using Microsoft.EntityFrameworkCore;

namespace WelveLia.Infrastructure.Persistence.Configuration
{
    public class ChatAiDialogConfig : IEntityTypeConfiguration<ChatAiMessage>
    {
        public void Configure(EntityTypeBuilder<ChatAiMessage> builder)
        {
            builder.HasOne(t => t.ChatAiDialog)
                .WithMany(g => g.Messages)
                .OnDelete(DeleteBehavior.Cascade);
        }
    }
}
