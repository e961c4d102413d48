/*
 * Configures DocumentLogs as the parent of three child collections (details, lines and JSON
 * details), each linked by a DocumentLogId foreign key on the child. Every relationship cascades,
 * so deleting a log also deletes all of its children instead of being blocked by them. WithOne()
 * has no argument, so no navigation from a child back to its log is configured.
 */
using CustomSharedLib.DocumentLogInfo.Models;
using CustomSharedLib.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDocumentLog : CustomBaseEfConfig<DocumentLogs>
{
    /// <summary>
    /// Runs the base setup before the relationships are added.
    /// </summary>
    public override void Configure(EntityTypeBuilder<DocumentLogs> builder)
    {
        base.Configure(builder);

        builder.HasMany(z => z.DocumentLogDetails)
            .WithOne()
            .HasForeignKey(rs => rs.DocumentLogId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(z => z.DocumentLogLines)
            .WithOne()
            .HasForeignKey(rs => rs.DocumentLogId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(z => z.DocumentLogDetailsJson)
            .WithOne()
            .HasForeignKey(rs => rs.DocumentLogId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
