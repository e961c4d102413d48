/*
 * Configures Documents as the parent of six child collections: comments, files, prints, flow
 * steps, state history and sent records. Each child carries a foreign key back to the document.
 * Every relationship uses Restrict, so a document cannot be deleted while any of these rows still
 * reference it; its children must be removed first. As in the other configurations, base.Configure
 * runs before the relationships are added.
 */
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DocumentFileInfo.Models;
using CustomSharedLib.DocumentPrintInfo.Models;
using CustomSharedLib.DocumentsCommentInfo.Models;
using CustomSharedLib.DocumentsFlowStepInfo.Models;
using CustomSharedLib.DocumentsSentInfo.Models;
using CustomSharedLib.DocumentsStateHistoryInfo.Models;
using CustomSharedLib.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDocuments : CustomBaseEfConfig<Documents>
{
    public override void Configure(EntityTypeBuilder<Documents> builder)
    {
        base.Configure(builder);

        builder.HasMany(z => z.DocumentsComments)
         .WithOne()
         .HasForeignKey(rs => rs.DocumentId)
         .OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(z => z.DocumentsFiles)
         .WithOne()
         .HasForeignKey(rs => rs.DocumentId)
         .OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(z => z.DocumentsPrints)
         .WithOne()
         .HasForeignKey(rs => rs.DocumentId)
         .OnDelete(DeleteBehavior.Restrict);
        
        // Flow steps point back through SourceDocumentId rather than DocumentId, so this links a
        // document only to the steps where it is the source.
        builder.HasMany(z => z.DocumentsFlowSteps_Source)
         .WithOne()
         .HasForeignKey(rs => rs.SourceDocumentId)
         .OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(z => z.DocumentsStates)
         .WithOne()
         .HasForeignKey(rs => rs.DocumentId)
         .OnDelete(DeleteBehavior.Restrict);

        builder.HasMany(z => z.DocumentsSent)
         .WithOne()
         .HasForeignKey(rs => rs.DocumentId)
         .OnDelete(DeleteBehavior.Restrict);
    }
}
