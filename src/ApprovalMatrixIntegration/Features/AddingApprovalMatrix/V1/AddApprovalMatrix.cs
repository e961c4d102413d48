/*
 * Defines the command for adding an approval entry, with its result type, and a domain event
 * record that reuses that result's shape.
 */
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.AddingApprovalMatrix.V1;

public record AddApprovalMatrix
   (
    string ModelName, string ApprovalDefinitionId, double Amount, string Subject, string Details, string Url, string Notes)
   : ICommand<ApprovalMatrixResult>;




public record ApprovalMatrixUpdatedDomainEvent : ApprovalMatrixResult, IDomainEvent;
