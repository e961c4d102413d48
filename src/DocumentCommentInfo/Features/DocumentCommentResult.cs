/*
 * Exposes a stored document comment as a query result, adding CreatedById that returns CreatedBy.
 */
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentsCommentInfo.Models;

namespace CustomSharedLib.DocumentCommentInfo.Features;

public record DocumentCommentResult : DocumentsComments, IHasDocCode<DocumentsComments>
{
    public string CreatedById => CreatedBy;
}
