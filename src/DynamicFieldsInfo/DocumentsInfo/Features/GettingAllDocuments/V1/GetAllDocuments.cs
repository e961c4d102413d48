/*
 * Query record for the document list, carrying optional ids, a search string and a gRPC request
 * DTO.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;

namespace DynamicFieldsInfo.DocumentsInfo.Features.GettingAllDocuments.V1;

public record GetAllDocuments( List<string> Ids = null, string search = "" )
	: IQuery<GetAllDocumentsResult>
{
	public CommonGetAllReqDto grpcReq { get; set; }
}
