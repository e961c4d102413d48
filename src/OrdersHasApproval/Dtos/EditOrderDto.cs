/*
 * Holds the editable fields of an order, such as supplier, dates, currency, terms, discount, tax,
 * totals and recurrence settings, as one immutable positional record, with the order's lines
 * carried as item records in Items.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;


namespace CustomSharedLib.OrdersHasApproval.Dtos;
/// <summary>
/// Every parameter is nullable, so any field, Items included, may be null. Records compare by
/// value, but CustomFields and Items compare by reference.
/// </summary>
public record EditOrderDto(
    string? SeriesId,
    string? Series,
    string? OrderNo,
    DateTime? OrderDate,
    Guid? SupplierId,
    string? DocCode,
    string? SourceRecordId,
    string? CurrencyId,
    string? PaymentTermsId,
    string? DeliveryTermsId,
    DateTime? ExpectedDeliveryDate,
    string? ShipmentReference,
    string? Notes,
    string? SupplierNotes,
    string? TargetWarehouseId,
    bool? IsInclusiveTax,
    bool? DiscountAsOrderLevel,
    decimal? TotalAmount,
    string? Reference,
    string? StatusId,
    string? TermsAndConditions,
    bool? IsPercentageDiscount,
    double? DiscountValue,
    bool? IsReturnOrder,
    bool? IsRecurring,
    DateTime? StartRecurring,
    DateTime? EndRecurring,
    Guid? RecurringProfileId,
    int? DaysCount,
    string? VatCodeId,
    decimal? SubTotal,
    decimal? TotalTax,
    Dictionary<string, string>? CustomFields,
    string? CorrelationalId,
    Guid? PurchaseRepresintativeId,

    int? PaymentTermNumberOfDays,

    string? ReturnReason,
    Guid? ReturnReferenceId,
    decimal? TotalDiscount,
    ICollection<CustomSharedEditOrderItemDto>? Items);
