/*
 * Extends the header result with optional amount, return and recurrence details, each null until
 * assigned.
 */
namespace CustomSharedLib.OrdersHasApproval.Dtos
{
    public record CustomSharedOrderHeaderWithAmountResult<TEntity> : CustomSharedOrderHeaderResult<TEntity>
    {
        public CustomSharedOrderAmountResult? AmountDetails { get; set; }
        public CustomSharedOrderReturnResult? ReturnDetails { get; set; }
        public CustomSharedOrderRecurrsionResult? RecursionDetails { get; set; }
    }
}
