using BuildingBlocks.Core.CQRS;
using MediatR;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingAllApprovalMatrix.V1;

/// <summary>
/// Carries the mapped records as one list. The list is empty when no record matches.
/// </summary>
public partial record GetAllApprovalMatrixResult
(List<ApprovalMatrixResult> Items);
