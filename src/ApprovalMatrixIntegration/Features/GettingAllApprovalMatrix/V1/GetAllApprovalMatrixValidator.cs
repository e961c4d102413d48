using App.Grpc.Protobuf.Common.v1.Query;
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using CustomSharedLib.Protos.Insurance;
using FluentValidation;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingAllApprovalMatrix.V1;

/// <summary>
/// Holds no rules, so every request body passes on to the handler.
/// </summary>
public class GetAllApprovalMatrixValidator : AbstractValidator<GetAllApprovalMatrix>
{
    public GetAllApprovalMatrixValidator() { }
}
