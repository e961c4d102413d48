/*
 * Bundles the outcome of saving an order: the header and line entities alongside their result
 * objects. The type parameters are bound to the amount-bearing header and line base types, so only
 * orders with amounts fit.
 */
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Dtos;

namespace CustomSharedLib.CommonOrder
{
    public record saveCommonOrderResultDto<TOrder, TItem>
        where TOrder : OrderWithAmountHeaderBase
        where TItem : OrderLineWithAmountBase
    {
        public TOrder order { get; set; }
        public List<TItem> items { get; set; }
        public CustomSharedOrderHeaderWithAmountResult<TOrder> orderResult { get; set; }
        public List<CustomSharedOrderLineWithAmountResult> itemsResult { get; set; }

        /// <summary>
        /// Stores all four values exactly as given, with no null checks or copying.
        /// </summary>
        public saveCommonOrderResultDto(TOrder order, List<TItem> items,
            CustomSharedOrderHeaderWithAmountResult<TOrder> orderResult, List<CustomSharedOrderLineWithAmountResult> itemsResult)
        {
            this.order = order;
            this.items = items;
            this.orderResult = orderResult;
            this.itemsResult = itemsResult;
        }
    }
}
