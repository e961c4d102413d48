/*
 * Declares the async contract for dynamic field definitions and for the values those fields hold
 * on single records. Definition calls take add or update records, a Guid id, or the shared gRPC
 * page and get-all request DTOs together with a list of string ids. Value calls are keyed by an
 * int document id and a Guid record id.
 */
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.UpdatingDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.Models;
using CustomSharedLib.ModuleParameterInfo.Enums;
using App.Grpc.Protobuf.Common.v1.DTO;


namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;

 public interface  ISharedLibDynamicFieldService
{
    Task<DynamicFields> AddDynamicField(SharedLibAddDynamicField record, CancellationToken cancellationToken);

    Task<DynamicFields> UpdateDynamicField(SharedLibUpdateDynamicField record, CancellationToken cancellationToken);

    Task<bool> DeleteDynamicField(Guid recordId, CancellationToken cancellationToken);

    /// <summary>
    /// Unlike add, update and delete, this method and those after it take no CancellationToken.
    /// </summary>
    Task<DynamicFieldResult> GetByIdDynamicField(Guid Id);

    Task<GetPageDynamicFieldsResult> GetPageDynamicFields(CommonGetPageReqDto grpcReq, List<string> Ids);


    Task<GetAllDynamicFieldsResult> GetAllDynamicFields(CommonGetAllReqDto grpcReq, List<string> Ids);

    /// <summary>
    /// RecordId is nullable and Ids defaults to null, so callers may leave out either one.
    /// </summary>
    Task<List<DynamicFieldWithValueResult>> GetDocumentDynamicFieldWithValues(CommonGetAllReqDto grpcReq, int DocumentId, Guid? RecordId, List<string> Ids = null);

    Task<List<DynamicFieldWithValueResult>> SetRecordDynamicFieldValues(int DocumentId, Guid RecordId, List<EditFieldValue> FieldsValues);

    Task<bool> DeleteRecordDynamicFieldValues(int DocumentId, Guid RecordId);

}
