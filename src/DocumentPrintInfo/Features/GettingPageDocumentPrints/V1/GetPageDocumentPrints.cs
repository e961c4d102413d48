/*
 * Query for one page of print-history rows, filtered by doc code, optional record id and search
 * text.
 */
using BuildingBlocks.Core.CQRS;
using App.Grpc.Protobuf.Common.v1.DTO;

namespace CustomSharedLib.DocumentPrintInfo.Features.GettingPageDocumentPrints.V1;

public record GetPageDocumentPrints(
        string docCode, Guid? recordId, string search = ""
    )
    : IQuery<GetPageDocumentPrintsResult>
{
    /// <summary>
    /// The gRPC paging request is set after construction, because it is not a positional parameter.
    /// </summary>
    public CommonGetPageReqDto grpcReq { get; set; }
}
