/*
 * Event attached to a newly created comment; it inherits every member of DocumentCommentResult.
 */
namespace CustomSharedLib.DocumentCommentInfo.Features.CreatingDocumentComment.V1;

public record DocumentCommentCreatedDomainEvent : DocumentCommentResult, IDomainEvent;
