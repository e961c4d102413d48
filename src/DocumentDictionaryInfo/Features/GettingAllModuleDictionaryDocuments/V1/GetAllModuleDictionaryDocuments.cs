/*
 * Query that asks for dictionary documents as a list of DictionaryDocumentResult, filtered by
 * optional Ids, with both flags defaulting to true.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;

using CustomSharedLib.DocumentDictionaryInfo.Models;

namespace CustomSharedLib.DocumentDictionaryInfo.Features.GettingAllModuleDictionaryDocuments.V1;

public record GetAllModuleDictionaryDocuments(List<string> Ids = null, bool isForLookup = true, bool isNoTracking = true) : IQuery<List<DictionaryDocumentResult>>
{
    public CommonGetAllReqDto? grpcReq { get; set; }
}
