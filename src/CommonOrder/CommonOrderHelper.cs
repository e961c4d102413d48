/*
 * Builds the stock-processing domain event that a purchase or sales order sends toward
 * warehousing, in two overloads: one takes a CommonOrderResult wrapper and the other a bare order
 * header with typed lines. Both accept only the PO, SO, ReturnPO and ReturnSO movement types and
 * return null for any other. The event starts as a Mapster mapping of the order. The module then
 * picks the party type, and the module plus the movement type pick the document code, source type
 * and warehousing order type. Order lines are mapped and de-duplicated only when the mapping left
 * the event with no items.
 */
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using BuildingBlocks.ServiceContracts.IntegrationEvents.LordezoWarehouse;
using CustomSharedLib.Enums;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Dtos;
using MapsterMapper;

namespace CustomSharedLib.CommonOrder
{
    public class CommonOrderHelper
    {
        /// <summary>
        /// The mapper must be able to map CommonOrderResult&lt;TOrder&gt; to the event and each
        /// line to OrderToProcessItemIntegrationDto; the explicit assignments after the map
        /// overwrite whatever the mapping produced for those fields.
        /// </summary>
        public CreateOrderToProcessStockDomainEvent getProcessStockDomainEvent<TOrder>(CommonOrderResult<TOrder> entity, List<CustomSharedOrderLineWithAmountResult> items, EnumOrderMovementTypes orderMovementType, EnumOrderModule orderModule, IMapper _mapper) where TOrder : OrderWithAmountHeaderBase
        {

            var isPoOrSO = false;
            // Only these four movement types produce an event; any other leaves the flag false,
            // and the method ends by returning null.
            switch (orderMovementType)
            {
                case EnumOrderMovementTypes.PO:
                case EnumOrderMovementTypes.SO:
                case EnumOrderMovementTypes.ReturnPO:
                case EnumOrderMovementTypes.ReturnSO:
                    isPoOrSO = true;
                    break;
            }
            var processStockEvent = new CreateOrderToProcessStockDomainEvent()
            {
                SourceModule = orderModule,
            };
            if (isPoOrSO)
            {
                // The mapped instance replaces the one built above, so SourceModule has to be set
                // again on the next line.
                processStockEvent = _mapper.Map<CreateOrderToProcessStockDomainEvent>(entity

                  );
                processStockEvent.SourceModule = orderModule;
                // An order without a correlational id is correlated by its own Id string.
                processStockEvent.CorrelationalId = entity.CorrelationalId ?? entity.Id.ToString();
                processStockEvent.SourceOrderDate = entity.OrderDate;
                processStockEvent.SourceSeriesId = entity.SeriesId;
                processStockEvent.SourceSeries = entity.Series;
                processStockEvent.SourceOrderNo = entity.OrderNo;
                processStockEvent.SourceOrderId = entity.Id.ToString();
                processStockEvent.CurrencyId = entity.AmountDetails.CurrencyId;
                processStockEvent.DeliveryTermsId = entity.DeliveryTermsId;
                processStockEvent.PaymentTermsId = entity.PaymentTermsId;
                processStockEvent.PartyReference = entity.Reference;
                // A missing exchange rate is sent as 1, so the event never carries a null rate.
                processStockEvent.ExchangeRate = entity.AmountDetails.ExchangeRate ?? 1;
                processStockEvent.TotalAmount = entity.AmountDetails.TotalAmount;
                processStockEvent.SubTotal = entity.AmountDetails.SubTotal;
                processStockEvent.TaxTotal = entity.AmountDetails.TaxTotal;
                processStockEvent.DiscountTotal = entity.AmountDetails.DiscountTotal;
                processStockEvent.DiscountPercent = entity.AmountDetails.DiscountPercent;
                processStockEvent.IsPercentageDiscount = entity.AmountDetails.IsPercentageDiscount;
                processStockEvent.DiscountAsOrderLevel = entity.AmountDetails.DiscountAsOrderLevel;
                processStockEvent.DueDate = entity.AmountDetails.DueDate;
                processStockEvent.ScheduleDate = entity.SchedualDate;
                // Only the Inventory and Sales modules set party and document fields; with any
                // other module they stay as the mapper left them. Within a module the movement
                // type must match its side: Inventory with an SO movement sets PartyType to
                // Supplier but no document code.
                if (orderModule == EnumOrderModule.Inventory)
                {
                    processStockEvent.PartyType = EnumOrderPartyType.Supplier;
                    if (orderMovementType == EnumOrderMovementTypes.PO || orderMovementType == EnumOrderMovementTypes.ReturnPO)
                    {
                        // The code and source type follow the order's return flag, not the
                        // movement type. A PO movement on a return order yields "ReturnPO"; an
                        // unset flag counts as a normal order.
                        processStockEvent.OrderDocCode = entity.ReturnDetails?.IsReturnOrder == true ? "ReturnPO" : "PO";
                        processStockEvent.SourceType = entity.ReturnDetails?.IsReturnOrder == true ? EnumOrderSourceModel.ReturnPO : EnumOrderSourceModel.PO;
                        // PartyId is the supplier here and the customer in the Sales branch.
                        processStockEvent.PartyId = entity.SupplierId;
                        processStockEvent.WarehousingOrderType = entity.ReturnDetails.IsReturnOrder.GetValueOrDefault() ? EnumWarehousingOrderType.WarehouseReturn : EnumWarehousingOrderType.WarehouseIntegration;

                    }
                }
                else if (orderModule == EnumOrderModule.Sales)
                {
                    processStockEvent.PartyType = EnumOrderPartyType.Customer;
                    if (orderMovementType == EnumOrderMovementTypes.SO || orderMovementType == EnumOrderMovementTypes.ReturnSO)
                    {
                        processStockEvent.OrderDocCode = entity.ReturnDetails?.IsReturnOrder == true ? "ReturnSalesOrder" : "SalesOrder";
                        processStockEvent.SourceType = entity.ReturnDetails?.IsReturnOrder == true ? EnumOrderSourceModel.ReturnSO : EnumOrderSourceModel.SO;
                        processStockEvent.PartyId = entity.CustomerId;
                        // Example: Sales module, SO movement and IsReturnOrder true give
                        // ReturnSalesOrder, ReturnSO and CustomerReturn; with the flag false or
                        // null they give SalesOrder, SO and Delivery.
                        processStockEvent.WarehousingOrderType = entity.ReturnDetails.IsReturnOrder.GetValueOrDefault() ? EnumWarehousingOrderType.CustomerReturn : EnumWarehousingOrderType.Delivery;
                    }
                }
                // The lines passed in are used only if the mapping produced no items, so items
                // already on the mapped event win. DistinctBy keeps the first line for each
                // (SourceOrderItemId, ItemId, Qty) key: two lines with the same item and quantity
                // on the same source line collapse to one, while the same item with a different
                // quantity stays separate.
                if (items != null && items.Count > 0 && (processStockEvent.Items == null || processStockEvent.Items.Count == 0))
                {
                    processStockEvent.Items = items.Select(f => _mapper.Map<OrderToProcessItemIntegrationDto>(f)).DistinctBy(f => new { f.SourceOrderItemId, f.ItemId, f.Qty }).ToList();
                }
                return processStockEvent;

            }
            return null;
        }
        /// <summary>
        /// Same flow as the result overload, but the header is mapped as is: correlation, source
        /// order, amount and party id fields are not assigned here and come only from the mapping.
        /// </summary>
        public CreateOrderToProcessStockDomainEvent getProcessStockDomainEvent<TOrder, TItem>(TOrder entity, List<TItem> items,
      EnumOrderMovementTypes orderMovementType, EnumOrderModule orderModule, IMapper _mapper) where TOrder : OrderWithAmountHeaderBase
        where TItem : OrderLineWithAmountBase
        {
            var isPoOrSO = false;
            switch (orderMovementType)
            {
                case EnumOrderMovementTypes.PO:
                case EnumOrderMovementTypes.SO:
                case EnumOrderMovementTypes.ReturnPO:
                case EnumOrderMovementTypes.ReturnSO:
                    isPoOrSO = true;
                    break;
            }
            CreateOrderToProcessStockDomainEvent processStockEvent = new CreateOrderToProcessStockDomainEvent();
            if (isPoOrSO)
            {
                processStockEvent = _mapper.Map<CreateOrderToProcessStockDomainEvent>(entity);
                processStockEvent.SourceModule = orderModule;
                if (orderModule == EnumOrderModule.Inventory)
                {
                    processStockEvent.PartyType = EnumOrderPartyType.Supplier;
                    if (orderMovementType == EnumOrderMovementTypes.PO || orderMovementType == EnumOrderMovementTypes.ReturnPO)
                    {
                        // Same rule as the result overload: an unset IsReturnOrder counts as false.
                        processStockEvent.OrderDocCode = entity.IsReturnOrder == true ? "ReturnPO" : "PO";
                        processStockEvent.SourceType = entity.IsReturnOrder == true ? EnumOrderSourceModel.ReturnPO : EnumOrderSourceModel.PO;
                        processStockEvent.WarehousingOrderType = entity.IsReturnOrder.GetValueOrDefault() ? EnumWarehousingOrderType.WarehouseReturn : EnumWarehousingOrderType.WarehouseIntegration;

                    }
                }
                else if (orderModule == EnumOrderModule.Sales)
                {
                    processStockEvent.PartyType = EnumOrderPartyType.Customer;
                    if (orderMovementType == EnumOrderMovementTypes.SO || orderMovementType == EnumOrderMovementTypes.ReturnSO)
                    {
                        processStockEvent.OrderDocCode = entity.IsReturnOrder == true ? "ReturnSalesOrder" : "SalesOrder";
                        processStockEvent.SourceType = entity.IsReturnOrder == true ? EnumOrderSourceModel.ReturnSO : EnumOrderSourceModel.SO;
                        processStockEvent.WarehousingOrderType = entity.IsReturnOrder.GetValueOrDefault() ? EnumWarehousingOrderType.CustomerReturn : EnumWarehousingOrderType.Delivery;
                    }
                }
                if (items != null && items.Count > 0 && (processStockEvent.Items == null || processStockEvent.Items.Count == 0))
                {
                    // Same first-wins de-duplication of mapped lines as in the result overload.
                    processStockEvent.Items = items.Select(f => _mapper.Map<OrderToProcessItemIntegrationDto>(f)).DistinctBy(f => new { f.SourceOrderItemId, f.ItemId, f.Qty }).ToList();
                }
                return processStockEvent;

            }
            return null;
        }
    }

}
