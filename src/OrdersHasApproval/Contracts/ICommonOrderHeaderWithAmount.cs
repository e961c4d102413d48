using System.ComponentModel.DataAnnotations;
using CustomSharedLib.Configurations;
using CustomSharedLib.ModuleParameterInfo.Contracts;


namespace CustomSharedLib.OrdersHasApproval.Contracts;

/// <summary>
/// Defines the common properties for order headers that include amount information. 
/// This interface must be implemented by any entity that needs to include the order amount details 
/// </summary>
public interface ICommonOrderHeaderWithAmount
{
    /// <summary>
    /// Identifier of the currency.
    /// </summary>
    [MaxLength(255)]
    [IsLookup(false)]
    public string? CurrencyId { get; set; }

    /// <summary>
    /// Indicates if the amount is inclusive of tax.
    /// </summary>
    public bool? IsInclusiveTax { get; set; }

    /// <summary>
    /// Total tax amount.
    /// </summary>
    public decimal? TaxTotal { get; set; }

    /// <summary>
    /// Sub total amount. (all totalAmount in OrderLines)
    /// </summary>
    public decimal? SubTotal { get; set; }

    /// <summary>
    /// Total amount. Subtotal plus tax total.
    /// TotalAmount = SubTotal + SubOrderLevelDiscount + TaxTotal
    /// </summary>
    public decimal? TotalAmount { get; set; }

    /// <summary>
    /// Indicates if the discount is applied at the order level.
    /// </summary>
    public bool? DiscountAsOrderLevel { get; set; }

    /// <summary>
    /// Indicates if the discount is a percentage discount.
    /// </summary>
    public bool? IsPercentageDiscount { get; set; }

    /// <summary>
    /// Discount percentage.
    /// </summary>
    public double? DiscountPercent { get; set; }

    /// <summary>
    /// Total discount amount.
    /// </summary>
    public decimal? DiscountTotal { get; set; }

    /// <summary>
    /// Due date of the order.
    /// </summary>
    public DateTime? DueDate { get; set; }

    /// <summary>
    /// Indicates if the Order will impact on inventory.
    /// </summary>
    public bool? HasInventoryProcess { get; set; }

    /// <summary>
    /// Indicates if the Order will impact on QTY and Cost.
    /// in false it will Impact Qty Only
    /// </summary>
    public bool? FullInventoryProcess { get; set; }

    /// <summary>
    /// restriction : must be false in PO||PR||SQ||SO 
    /// </summary>
    public bool? IsRecurring { get; set; }

    /// <summary>
    /// Indicate the start date for recurring order.
    /// restriction: NOT NULL if isRecurring = true
    /// </summary>
    public DateTime? StartRecurring { get; set; }

    /// <summary>
    /// Indicate the end date for recurring order.
    /// restriction: NOT NULL if isRecurring = true
    /// </summary>
    public DateTime? EndRecurring { get; set; }

    /// <summary>
    /// Indicate the Profile Id for recurring order.
    /// restriction: NOT NULL if isRecurring = true
    /// </summary>
    public Guid? RecurringProfileId { get; set; }

    /// <summary>
    /// Indicate the days count for recurring order. to convert profile into days count
    /// restriction: not updatable -> be filled from profile only 
    /// </summary>
    public int? DaysCount { get; set; }

    /// <summary>
    /// Indicate the next execution for recurring order.
    /// restriction:
    /// SQ,SO : must be NULL
    /// </summary>
    public DateTime? NextExecution { get; set; }

    /// <summary>
    /// Indicates if the order is a return order.
    /// </summary>
    public bool? IsReturnOrder { get; set; }

    /// <summary>
    /// Reason of the return.
    /// </summary>
    [MaxLength(255)]
    public string? ReturnReason { get; set; }

    /// <summary>
    /// Reference of the returned order.
    /// </summary>
    [MaxLength(255)]
    public string? ReturnReference { get; set; }

    /// <summary>
    /// Identifier of the returned order reference.
    /// </summary>
    public Guid? ReturnReferenceId { get; set; }
}
