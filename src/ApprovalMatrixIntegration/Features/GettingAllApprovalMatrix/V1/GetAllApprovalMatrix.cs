/*
 * Query message asking for all approval matrix records, carrying the shared gRPC get-all request
 * DTO.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CQRS = BuildingBlocks.Core.CQRS;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingAllApprovalMatrix.V1;

public record GetAllApprovalMatrix : CQRS.IQuery<GetAllApprovalMatrixResult>
{
    public CommonGetAllReqDto grpcReq { get; set; }
}

public partial record GetAllApprovalMatrixResult;
