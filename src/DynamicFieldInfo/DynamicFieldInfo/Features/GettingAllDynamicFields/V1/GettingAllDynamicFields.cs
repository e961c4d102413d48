/*
 * Defines the query for listing dynamic fields, optionally narrowed by a list of ids and a search
 * string and carrying a settable gRPC request object, plus a validator that declares no rules.
 */
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using App.Grpc.Protobuf.Common.v1.DTO;
using DTO = App.Grpc.Protobuf.Common.v1.DTO;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingAllDynamicFields.V1;

public record GetAllDynamicFields(List<string> Ids = null, string search = "")
    : IQuery<CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts.GetAllDynamicFieldsResult>
{
    public  DTO.CommonGetAllReqDto grpcReq  { get; set; } 
	
}


public class GetAllDynamicFieldsValidator
    : AbstractValidator<GetAllDynamicFields>
{
    public GetAllDynamicFieldsValidator()
    {
    }
}
