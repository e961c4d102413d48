/*
 * Configures DocumentLogLines as the parent of line details and line JSON details, both keyed by
 * DocumentLogLineId. Deleting a line cascades to both. The DocumentLogs configuration also
 * cascades from a log to its lines, so deleting a log removes its lines and, through them, their
 * details.
 */
using CustomSharedLib.DocumentLogInfo.Models;
using CustomSharedLib.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDocumentLogLines : CustomBaseEfConfig<DocumentLogLines>
{
    public override void Configure(EntityTypeBuilder<DocumentLogLines> builder)
    {
        base.Configure(builder);

        builder.HasMany(z => z.DocumentLogLineDetails)
            .WithOne()
            .HasForeignKey(rs => rs.DocumentLogLineId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasMany(z => z.DocumentLogLineDetailsJson)
            .WithOne()
            .HasForeignKey(rs => rs.DocumentLogLineId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
