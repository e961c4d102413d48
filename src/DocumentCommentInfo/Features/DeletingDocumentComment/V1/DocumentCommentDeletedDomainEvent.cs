/*
 * Event attached to a removed comment; it inherits every member of DocumentCommentResult.
 */
namespace CustomSharedLib.DocumentCommentInfo.Features.DeletingDocumentComment.V1;

public record DocumentCommentDeletedDomainEvent : DocumentCommentResult, IDomainEvent;
