/*
 * Pages through order headers of one entity type for a gRPC request. The handler reads three
 * optional filters from the request's Filters map: History, FromDate and ToDate. It rejects any
 * value that cannot be parsed, then builds one predicate from them. That predicate, the requested
 * Ids and the lookup flag go to the shared query helper, which returns the page.
 */
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Exceptions;
using CustomSharedLib.Configurations;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Dtos;
using CustomSharedLib.OrdersHasApproval.Models;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;

namespace CustomSharedLib.CommonOrder.Features.GettingCommonOrder.V1;

public record GetCommonOrder<TEntity>(List<string> Ids, string search = "", bool IsLookup = false) : IQuery<CustomCommonQueryPageResult<CommonOrderResult<TEntity>>> where TEntity : OrderWithAmountHeaderBase
{
    /// <summary>
    /// Left null when the query is built; Handle fills it in before reading the filters.
    /// </summary>
    public App.Grpc.Protobuf.Common.v1.DTO.CommonGetPageReqDto? grpcReq { get; set; } = null!;

}

public class GetCommonOrderHandler<TEntity>(
    DbContext context, ILogger<GetCommonOrderHandler<TEntity>> logger, IMapper mapper, ICustomCommonQueryHelper queryHelper)
    : IQueryHandler<GetCommonOrder<TEntity>, CustomCommonQueryPageResult<CommonOrderResult<TEntity>>>
     where TEntity : OrderWithAmountHeaderBase
{
    public async Task<CustomCommonQueryPageResult<CommonOrderResult<TEntity>>> Handle(GetCommonOrder<TEntity> r, CancellationToken cancellationToken)
    {
        logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetCommonOrder<TEntity>), r);
        // A fresh request has an empty Filters map, so every filter falls back to its default.
        r.grpcReq ??= new();
        bool GetHistory = false;
        // A missing History key leaves GetHistory false; a value bool.TryParse rejects, such as
        // "yes", throws instead of being ignored.
        if (r.grpcReq.Filters.TryGetValue("History", out var history) && !bool.TryParse(history.Value, out GetHistory))
        {
            throw new ValidationException($"History ({history.Value}) is invalid format");
        }

        // filter From
        DateTime fromDate = DateTime.MinValue;
        // DateTime.MinValue stands for no lower bound, and DateTime.MaxValue below for no upper
        // bound.
        if (r.grpcReq.Filters.TryGetValue("FromDate", out var from) && !DateTime.TryParse(from.Value, out fromDate))
        {

            throw new ValidationException($"FromDate ({from.Value}) is invalid format");
        }

        // filter To
        DateTime toDate = DateTime.MaxValue;
        if (r.grpcReq.Filters.TryGetValue("ToDate", out var to) && !DateTime.TryParse(to.Value, out toDate))
        {
            throw new ValidationException($"ToDate ({to.Value}) is invalid format");
        }

        // Both date bounds are inclusive. A null IsClosed or IsCancelled counts as false. With no
        // filters this matches only orders that are neither closed nor cancelled. With
        // History=true it matches only orders that are one or the other.
        Expression<Func<TEntity, bool>>? expression = x =>
            (fromDate > DateTime.MinValue ? x.OrderDate >= fromDate : true) &&
            (toDate < DateTime.MaxValue ? x.OrderDate <= toDate : true) &&
            (GetHistory
                ? ((x.IsClosed ?? false) || (x.IsCancelled ?? false))
                : !((x.IsClosed ?? false) || (x.IsCancelled ?? false)));

        return await queryHelper.GetAsync<TEntity, CommonOrderResult<TEntity>>(
            r.grpcReq,
            r.IsLookup,
            r.Ids,
            expression,
            cancellationToken
            );
    }
}
