/*
 * Order line result that adds optional amount details to SharedOrderItemResult.
 */
namespace CustomSharedLib.OrdersHasApproval.Dtos
{
    public record CustomSharedOrderLineWithAmountResult : SharedOrderItemResult
    {
        public CustomSharedOrderLineAmountResult? AmountDetails { get; set; }
    }
}
