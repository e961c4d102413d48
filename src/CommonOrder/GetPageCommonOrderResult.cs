/*
 * Pairs one page of common order results with its paging metadata.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.OrdersHasApproval.Dtos;

namespace CustomSharedLib.CommonOrder
{
    public record GetPageCommonOrderResult<TEntity>(List<CommonOrderResult<TEntity>> Items, CommonPageInfoResDto PageInfo);
}
