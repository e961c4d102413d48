/*
 * Returns a page of log entries for a record by document code and id. The generic overload adds a
 * validateType flag that defaults to true.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.DocumentLogInfo.Models;
namespace CustomSharedLib.DocumentLogInfo.Contract;

public interface IDocumentLogQueries
{
    Task<GetPageDocumentLogRecordResult> getRecordLogs<T>(string docCode,
         Guid recordId,
         CommonGetPageReqDto grpcReq = null,
         bool validateType = true
        )
        where T : class;
    Task<GetPageDocumentLogRecordResult> getRecordLogs(string docCode,
         Guid recordId,
         CommonGetPageReqDto grpcReq = null
        );
}
