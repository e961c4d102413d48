using System.ComponentModel.DataAnnotations;
using BuildingBlocks.EFCore;
using CustomSharedLib.CommonOrder;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingAllDynamicFields.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.GettingPageDynamicFields.V1;
using CustomSharedLib.Enums;
using CustomSharedLib.Extensions;

namespace CustomSharedLib.OrdersHasApproval.Contracts;

/// <summary>
/// SaveValidate works only with headers and lines derived from the amount-bearing base types.
/// setDynamicFieldsV2 distinguishes add from update through isAdd; requestFields is optional and
/// defaults to null.
/// </summary>
public interface ICustomOrderValidation
{
    /// <summary>
    /// execute validation for order 
    /// </summary>
    /// <param name="_context">_context</param>
    /// <param name="orderDto">orderDto</param>
    /// <typeparam name="TOrder">TOrder</typeparam>
    /// <typeparam name="TItem">TItem</typeparam>
    /// <returns></returns>
    Task<saveCommonOrderResultDto<TOrder, TItem>> SaveValidate<TOrder, TItem>(IDbContext _context, saveCommonOrderDto orderDto)
        where TOrder : OrderWithAmountHeaderBase where TItem : OrderLineWithAmountBase;

    /// <summary>
    /// Gets the details of an order type
    /// </summary>
    /// <param name="orderType">orderType</param>
    /// <returns>OrdrTypeDetails</returns>
    OrdrTypeDetails GetOrdrTypeDetails(EnumOrderMovementTypes orderType);
    /// <summary>
    /// Update only order fields related to dynamic fields
    /// </summary>
    /// <param name="record">record</param>
    /// <param name="isAdd">isAdd</param>
    /// <param name="requestFields">requestFields</param>
    /// <typeparam name="TEntity">TEntity</typeparam>
    Task setDynamicFieldsV2<TEntity>(TEntity record, bool isAdd, Dictionary<string, string> requestFields = null) where TEntity : class;
}
