/*
 * Pairs one page of query results with its paging information.
 */
namespace CustomSharedLib.Configurations;
public record CustomCommonQueryPageResult<TRes>(List<TRes> Items, App.Grpc.Protobuf.Common.v1.DTO.CommonPageInfoResDto PageInfo);
