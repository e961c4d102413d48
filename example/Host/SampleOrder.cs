// The host's sample order: a header on the library's order base and its lines, the way a real service declares its orders.
using CustomSharedLib.Configurations;
using System.ComponentModel.DataAnnotations.Schema;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.Enums;

namespace Host;

[Table("tblSalesOrders")]
[DocCode("SALESORDER")]
public record SalesOrder : OrderWithAmountHeaderBase
{
    public string CustomerId { get; set; }

    // Specific fields, set from the request's specific fields; the previous order is looked up among the sales orders.
    [CustomModelField(IsSpecificField = true)]
    public string CustomerPo { get; set; }

    [CustomModelField(EnumDataTypes.Guid, sourceDocCode: "SALESORDER", IsSpecificField = true)]
    public Guid? PreviousOrderId { get; set; }
}

[Table("tblSalesOrderLines")]
public record SalesOrderLine : OrderLineWithAmountBase
{
}
