/*
 * Query message that fetches one approval matrix record by its Guid.
 */
using CQRS = BuildingBlocks.Core.CQRS;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingByIdApprovalMatrix.V1;

public record GetByIdApprovalMatrix(Guid Id) : CQRS.IQuery<ApprovalMatrixResult>;
