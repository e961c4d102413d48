/*
 * Order operations generic over header and line types derived from the amount-carrying base
 * classes. They cover save, state change, lookup by id, kanban paging, line retrieval, delete and
 * print, plus an explicit SaveChangesAsync.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Dtos;
namespace CustomSharedLib.CommonOrder;

public interface ICommonOrder
{
    Task<CommonOrderResult<TEntity>> saveOrder<TEntity, TItem>(saveCommonOrderDto orderDto, CancellationToken cancellationToken = default)
            where TEntity : OrderWithAmountHeaderBase where TItem : OrderLineWithAmountBase;
    /// <summary>
    /// Returns the order result paired with a bool.
    /// </summary>
    Task<(CommonOrderResult<TEntity>, bool)> ChangeState<TEntity>(Guid Id, string StateId, string text, CancellationToken cancellationToken = default) where TEntity : OrderWithAmountHeaderBase;
    Task<CommonOrderResult<TEntity>> GetByIdOrder<TEntity>(Guid Id, bool GetHistory = false) where TEntity : OrderWithAmountHeaderBase;
    /// <summary>
    /// The kanban page takes an optional id list, a date range and an optional gRPC page request;
    /// history loading is off by default.
    /// </summary>
    Task<GetPageCommonOrderResult<TEntity>> GetPageKanban<TEntity, TItem>(List<string> Ids,
        DateTime? fromDate, DateTime? toDate, bool GetHistory = false, CommonGetPageReqDto? grpcReq = null,
     CancellationToken cancellationToken = default) where TEntity : OrderWithAmountHeaderBase where TItem : OrderLineWithAmountBase;
    Task<List<CustomSharedOrderLineWithAmountResult>> GetOrderItems<TItem>(Guid OrderId) where TItem : OrderLineWithAmountBase;
    Task deleteRecord<TEntity>(Guid Id) where TEntity : OrderWithAmountHeaderBase;
    Task SaveChangesAsync();
    Task<CommonOrderResult<TEntity>> Print<TEntity>(Guid Id) where TEntity : OrderWithAmountHeaderBase;
}
