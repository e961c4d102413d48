/*
 * Defines the delete command, which names the record by its Guid, and a domain event record.
 */
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.DeletingApprovalMatrix.V1;

public record DeleteApprovalMatrix
   (Guid id)
   : ICommand<ApprovalMatrixResult>;




public record ApprovalMatrixUpdatedDomainEvent : ApprovalMatrixResult, IDomainEvent;
