// The host's sample order: a header on the library's order base and its lines, the way a real service declares its orders.
using CustomSharedLib.Configurations;
using System.ComponentModel.DataAnnotations.Schema;
using CustomSharedLib.OrdersHasApproval;

namespace Host;

[Table("tblSalesOrders")]
[DocCode("SALESORDER")]
public record SalesOrder : OrderWithAmountHeaderBase
{
    public string CustomerId { get; set; }
}

[Table("tblSalesOrderLines")]
public record SalesOrderLine : OrderLineWithAmountBase
{
}
