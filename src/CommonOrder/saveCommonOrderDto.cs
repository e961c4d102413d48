/*
 * Carries one order save request: a movement type, header, amounts, optional return and recurrence
 * details, free-form string fields, the line items to write and the IDs of lines to remove.
 */
using CustomSharedLib.Enums;
using CustomSharedLib.OrdersHasApproval.Dtos;
using Mapster;

namespace CustomSharedLib.CommonOrder
{
    public record saveCommonOrderDto
    {
        public bool isAdd { get; set; }
        public EnumOrderMovementTypes orderType { get; set; }

        // Common order properties
        public CustomSharedEditOrderDtoV2 CommonReq { get; set; }
        public CustomSharedOrderAmountDto AmountDetails { get; set; }
        public CustomSharedOrderReturnDto? ReturnDetails { get; set; }
        public CustomSharedOrderRecurrsionDto? RecursionDetails { get; set; }
        public Dictionary<string, string> SpecificFields { get; set; }

        // Items
        public List<CustomSharedEditOrderItemWithAmountDto> Items { get; set; }
        /// <summary>
        /// Removed lines travel only as IDs, kept apart from the full line records in Items.
        /// </summary>
        public List<Guid> DeletedItemIds { get; set; }
    }
}
