/*
 * Paged query message wrapping the shared gRPC page request, plus its result pairing mapped items
 * with page metadata.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CQRS = BuildingBlocks.Core.CQRS;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingPageApprovalMatrix.V1;

public record GetPageApprovalMatrix : CQRS.IQuery<GetPageApprovalMatrixResult>
{
    public CommonGetPageReqDto grpcReq { get; set; }
}

public record GetPageApprovalMatrixResult (List<ApprovalMatrixResult> Items , CommonPageInfoResDto pageInfo);
