/*
 * Query for all module parameters, with an options flag, a search string and an optional attached
 * gRPC request.
 */
using BuildingBlocks.Core.CQRS;

namespace CustomSharedLib.ModuleParameterInfo.Features.GettingAllModuleParameters.V1;


using ModuleParameterInfo.Models;


public record GetAllModuleParameters(bool? WithOptions = false, string search = "") : IQuery<GetAllModuleParametersResult>
{
    
    public App.Grpc.Protobuf.Common.v1.DTO.CommonGetAllReqDto? grpcReq { get; set; } = null;
}
