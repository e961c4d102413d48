// Stand-in for the maker's shared integration-event contracts (BuildingBlocks.ServiceContracts.IntegrationEvents.*):
// the events this library sends to the warehouse, finance and workflow services, with the members src/ sets.
using BuildingBlocks.Core.Event;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;

namespace BuildingBlocks.ServiceContracts.IntegrationEvents
{
    public abstract record IntegrationEvent : IIntegrationEvent
    {
        public Guid EventId { get; init; } = Guid.NewGuid();
        public DateTime OccurredOn { get; init; } = DateTime.UtcNow;
    }
}

namespace BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums
{
    public enum EnumOperationType { None, Non, Create, Update, Updated, Edited, StateChanged }
    public enum EnumOrderModule { CRM, INV, Inventory, POS, Sales, Warehouse }
    public enum EnumOrderMovementType { Create, Approve, ProcessStock }
    public enum EnumOperationState { None, Draft, UnderApproving, Approved, Rejected, Released, Confirmed, Cancelled, Closed }
    public enum EnumOrderSourceModel
    {
        ConsumableRequest, ConsumptionRequest, CreditNote, DemandReturn, GD, GR, GoodDeliveryNote, GoodReceivedNote,
        InventoryAdjustment, InventoryCycleCount, InventoryTransfer, Invoice, Order_GoodDelivery, Order_GoodReceive, Order_PurchaseInvoice,
        Order_PurchaseOrder, Order_PurchaseRequest, Order_ReturnPurchaseOrder, Order_ReturnSaleOrder, Order_SaleOrder, Order_SaleQuotation,
        PI, PO, PR, ProductionOrder, PurchaseInvoice, PurchaseOrder, PurchaseRFQ, PurchaseRequest, PurchaseReturn, ReturnPO, ReturnPurchaseOrder,
        ReturnSO, ReturnSaleOrder, SO, SQ, SaleOrder, SaleQuotation, SalesFinalInvoice, SalesOrder, SalesQuotation, SalesReturn,
        ServicePurchaseOrder, ShippingReceipt, StockAdjustment, StockCycleCount, StockTransferRequest, TransferReceipt
    }
}

namespace BuildingBlocks.ServiceContracts.IntegrationEvents.CustomSharedLib.Abstractions
{
    public interface IAbstractionOrderHasApproval { }
    public interface IAbstractionOrderHeader { }
    public interface IAbstractionOrderLine { }
    public interface IAbstractionOrderLineWithAmount { }
}

namespace BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations
{
    public record OrderOperationItemIntegrationDto
    {
        public Guid OrderItemId { get; set; }
        public double? Price { get; set; }
    }

    /// <summary>The members the order events share; a derived event's public copy constructor hands on to this record's.</summary>
    public abstract record OrderEventMembers : IntegrationEvent
    {
        public EnumOrderModule orderModule { get; set; }
        public EnumOrderSourceModel orderModel { get; set; }
        public EnumOrderMovementType movementType { get; set; }
        public EnumOperationType operationType { get; set; }
        public EnumOperationState operationRecordState { get; set; }
        public string operationRecordId { get; set; }
        public string operationRecordNo { get; set; }
        public decimal? TotalAmount { get; set; }
        public string CurrencyId { get; set; }
        public string CorrelationalId { get; set; }
        public List<Guid> SubCorrelationalIds { get; set; }
        public Dictionary<string, string> extraFields { get; set; }
        public List<OrderOperationItemIntegrationDto> items { get; set; }
    }

    public record OrderOperationIntegrationEvent : OrderEventMembers
    {
        public OrderOperationIntegrationEvent() { }
        public OrderOperationIntegrationEvent(OrderOperationIntegrationEvent original) : base(original) => OrderDate = original.OrderDate;

        public DateTime? OrderDate { get; set; }
    }

    public record CommonOrderChangeStateIntegrationEvent : OrderEventMembers
    {
        public CommonOrderChangeStateIntegrationEvent() { }
        public CommonOrderChangeStateIntegrationEvent(CommonOrderChangeStateIntegrationEvent original) : base(original) { }
    }

    public record WarningIgnoreIntegrationEvent : IntegrationEvent
    {
        public string ModelName { get; set; }
        public string TheValue { get; set; }
        public string TransactionId { get; set; }
        public string OtherDetails { get; set; }
    }
}

namespace BuildingBlocks.ServiceContracts.IntegrationEvents.LordezoWarehouse
{
    public enum EnumWarehousingOrderType { Delivery, CustomerReturn, WarehouseIntegration, WarehouseReturn }
    public enum EnumOrderPartyType { Customer, Supplier }

    public record OrderToProcessItemIntegrationDto
    {
        public Guid? SourceOrderItemId { get; set; }
        public Guid ItemId { get; set; }
        public double? Qty { get; set; }
    }

    /// <summary>The members of the stock event; the event's public copy constructor hands on to this record's.</summary>
    public abstract record StockOrderMembers : IntegrationEvent
    {
        public string CorrelationalId { get; set; }
        public EnumOrderModule SourceModule { get; set; }
        public EnumOrderSourceModel SourceType { get; set; }
        public EnumOrderPartyType PartyType { get; set; }
        public EnumWarehousingOrderType WarehousingOrderType { get; set; }
        public string OrderDocCode { get; set; }
        public string PartyId { get; set; }
        public string PartyCode { get; set; }
        public string PartyReference { get; set; }
        public DateTime? SourceOrderDate { get; set; }
        public string SourceSeriesId { get; set; }
        public string SourceSeries { get; set; }
        public string SourceOrderNo { get; set; }
        public string SourceOrderId { get; set; }
        public string CurrencyId { get; set; }
        public string DeliveryTermsId { get; set; }
        public string PaymentTermsId { get; set; }
        public double ExchangeRate { get; set; }
        public decimal? TotalAmount { get; set; }
        public decimal? SubTotal { get; set; }
        public decimal? TaxTotal { get; set; }
        public decimal? DiscountTotal { get; set; }
        public double? DiscountPercent { get; set; }
        public bool? IsPercentageDiscount { get; set; }
        public bool? DiscountAsOrderLevel { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? ScheduleDate { get; set; }
        public List<OrderToProcessItemIntegrationDto> Items { get; set; }
    }

    public record CreateOrderToProcessStockIntegrationEvent : StockOrderMembers
    {
        public CreateOrderToProcessStockIntegrationEvent() { }
        public CreateOrderToProcessStockIntegrationEvent(CreateOrderToProcessStockIntegrationEvent original) : base(original) { }
    }
}

namespace BuildingBlocks.ServiceContracts.IntegrationEvents.GarbedexFinanceIntegration
{
    public record CreateOrderToProcessFinanceIntegrationEvent : IntegrationEvent
    {
        public CreateOrderToProcessFinanceIntegrationEvent() { }
        public CreateOrderToProcessFinanceIntegrationEvent(CreateOrderToProcessFinanceIntegrationEvent original) : base(original) { }
    }
}

namespace BuildingBlocks.ServiceContracts.IntegrationEvents.WorkflowService.ApprovalInstances
{
    public record RequestForApprovalInstanceCreatedIntegrationEvent(Guid Id, string ApprovalDefinitionId, string ModuleName, string ModelName,
        string RecordId, string Context, string Subject, string Details, string Url, string Name) : IntegrationEvent;
}
