/*
 * Update event record carrying the same fields as ApprovalMatrixResult.
 */
using CustomSharedLib.ApprovalMatrixIntegration.Models;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.UpdatingApprovalMatrix.V1;

public record ApprovalMatrixUpdatedDomainEvent : ApprovalMatrixResult , IDomainEvent;
