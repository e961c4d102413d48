/*
 * Holds an order's header fields as a mutable record in which every property is nullable, so a
 * caller can set only what it has. Values are stored as assigned, with no validation. Virtual
 * properties can be overridden by derived records.
 */
namespace CustomSharedLib.OrdersHasApproval.Dtos;

public record CustomSharedEditOrderDtoV2
{
    public Guid? Id { get; set; }
    public string? SeriesId { get; set; }
    public string? Series { get; set; }
    public string? OrderNo { get; set; }
    public DateTime? OrderDate { get; set; }
    public string? StateId { get; set; }
    public bool? IsConfirmed { get; set; }

    public virtual string? SourceModule { get; set; }
    public virtual string? SourceDocCode { get; set; }
    public virtual int? SourceDocumentId { get; set; }
    public virtual string? SourceRecordId { get; set; }
    public virtual string? SourceRecordNo { get; set; }
    public string? PaymentTermsId { get; set; }
    public string? DeliveryTermsId { get; set; }
    public DateTime? SchedualDate { get; set; }
    public string? Notes { get; set; }
    public string? Reference { get; set; }
    public string? Reference2 { get; set; }
    /// <summary>
    /// Record equality and with-expressions treat this dictionary by reference, so copies share and
    /// compare the same instance.
    /// </summary>
    public Dictionary<string, string>? CustomFields { get; set; }
    /// <summary>
    /// The explicit null is the same as the default for a nullable Guid.
    /// </summary>
    public virtual Guid? WarehouseId { get; set; } = null;
    public virtual Guid? LocationId { get; set; } = null;
    #region inventory transfer getting a lot of headers

    public virtual Guid? TargetWarehouseId { get; set; } = null;
    public virtual Guid? TargetLocationId { get; set; } = null;
    #endregion
    public virtual string? TermsAndConditions { get; set; }
    public string? CorrelationalId { get; set; }

    public virtual string? RepresintativeId { get; set; }
    public int? PaymentTermNumberOfDays { get; set; }

    public virtual string? RepresintativeCode { get; set; }
    /// <summary>
    /// Nothing keeps this code consistent with WarehouseId; either can be set without the other.
    /// </summary>
    public virtual string? WarehouseCode { get; set; }
    public virtual string? LocationCode { get; set; }
    public virtual string? TargetWarehouseCode { get; set; }
    public virtual string? TargetLocationCode { get; set; }
    public virtual string? PaymentTermCode { get; set; }
    public virtual string? DeliveryTermCode { get; set; }

}
