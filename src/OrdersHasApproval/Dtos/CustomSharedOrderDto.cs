/*
 * Plain records that group the amount, tax and discount, return, and recurrence fields of an
 * order. Every property is nullable, so a field that is never set stays null instead of defaulting
 * to zero, false or a minimum date.
 */
namespace CustomSharedLib.OrdersHasApproval.Dtos;

public record CustomSharedOrderAmountDto
{
    public string? CurrencyId { get; set; }
    public double? ExchangeRate { get; set; }
    public bool? IsInclusiveTax { get; set; }
    public decimal? TaxTotal { get; set; }
    public DateTime? DueDate { get; set; }
    public decimal? SubTotal { get; set; }
    public decimal? TotalAmount { get; set; }
    public bool? DiscountAsOrderLevel { get; set; }
    public bool? IsPercentageDiscount { get; set; }
    public double? DiscountPercent { get; set; }
    public decimal? DiscountTotal { get; set; }

    /// <summary>
    /// Virtual, so a derived record can override how the currency code is stored or computed, apart
    /// from CurrencyId.
    /// </summary>
    public virtual string? CurrencyCode { get; set; }
}

public record CustomSharedOrderReturnDto
{
    public bool? IsReturnOrder { get; set; }
    public string? ReturnReason { get; set; }
    public string? ReturnReference { get; set; }
    public Guid? ReturnReferenceId { get; set; }
}

public record CustomSharedOrderRecurrsionDto
{
    public bool? IsRecurring { get; set; }
    public DateTime? StartRecurring { get; set; }
    public DateTime? EndRecurring { get; set; }
    public Guid? RecurringProfileId { get; set; }
    public int? DaysCount { get; set; }
    public DateTime? NextExecution { get; set; }
}

/// <summary>
/// The result records add no members, but record equality compares runtime types, so a result and a
/// DTO with identical values are not equal.
/// </summary>
public record CustomSharedOrderAmountResult : CustomSharedOrderAmountDto;

public record CustomSharedOrderRecurrsionResult : CustomSharedOrderRecurrsionDto;

public record CustomSharedOrderReturnResult : CustomSharedOrderReturnDto;
