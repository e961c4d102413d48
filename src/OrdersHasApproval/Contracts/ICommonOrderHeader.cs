/*
 * Declares the header properties that order types share, with annotations for required values,
 * 255-character limits and lookup or search flags. FullNo is the only computed member: every read
 * rebuilds it from Series and OrderNo through CustomModelHelper.getFullNo, and it has no database
 * column.
 */
using BuildingBlocks.ServiceContracts.AttrsHelpers;
using CustomSharedLib.Configurations;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CustomSharedLib.OrdersHasApproval.Contracts;

public interface ICommonOrderHeader
{
    [Required, MaxLength(255)]
    public string SeriesId { get; set; }
    [Required, IsLookup,MaxLength(255)]//Series
    public string Series { get; set; }
    [Required,Searchable,IsLookup,FieldSqlUniqueAttribute]//OrderNo
    public string OrderNo { get; set; }
    [IsLookup]//OrderDate
    public DateTime OrderDate { get; set; }
    [MaxLength(255)]//Reference
    public string? Reference { get; set; }
    [MaxLength(255)]//PaymentTermsId
    public string? PaymentTermsId { get; set; }
    [MaxLength(255)]//DeliveryTermsId
    public string? DeliveryTermsId { get; set; }
    [MaxLength(255)]//Notes
    public string? Notes { get; set; }
    public int? SourceDocumentId { get; set; }
    [MaxLength(255)]//SourceRecordId
    public string? SourceRecordId { get; set; }
    [MaxLength(255)]//SourceRecordNo
    public string? SourceRecordNo { get; set; }
    public Dictionary<string, string>? CustomFields { get; set; }
    [MaxLength(255)]//CorrelationalId
    public string? CorrelationalId { get ; set; }
    public Guid? RepresintativeId { get; set; }
    public int? PaymentTermNumberOfDays { get; set; }

    /// <summary>
    /// NotMapped keeps this out of the entity schema, and the empty setter discards any assigned
    /// value, so a bound or deserialized FullNo never replaces the value derived from Series and
    /// OrderNo.
    /// </summary>
    [NotMapped, Searchable, IsLookup(isFilter: true)]
    public string FullNo { get => new CustomModelHelper().getFullNo(Series, OrderNo); set { } }
}
