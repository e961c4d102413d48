/*
 * An abstract record describing one order line as a Guid-keyed aggregate: the item, quantity and
 * unit, where it is stored, when it is scheduled, and text codes and classification values.
 * Data-annotation attributes set which members are required and how long the strings may be.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CustomSharedLib.Configurations;
using BuildingBlocks.Core.Model;
using BuildingBlocks.ServiceContracts.IntegrationEvents.CustomSharedLib.Abstractions;
using CustomSharedLib.Enums;

namespace CustomSharedLib.OrdersHasApproval;

/// <summary>
/// Most location, code and classification properties are virtual, so derived records can override
/// them.
/// </summary>
public abstract record OrderLineBase : Aggregate<Guid>, IAbstractionOrderLine
{
    public Guid OrderId { get; set; }
    /// <summary>
    /// LineNo is nullable, and nothing here sets or orders it.
    /// </summary>
    public int? LineNo { get; set; }
    [Required]
    public Guid ItemId { get; set; }
    [StringLength(255)]
    public string? ItemDesc { get; set; }
    [Required]
    public double Qty { get; set; }
    [Required]
    public Guid UnitId { get; set; }
    /// <summary>
    /// UnitFactor has no attribute, so an unset value stays at 0.
    /// </summary>
    public double UnitFactor { get; set; }
    public virtual Guid? WarehouseId { get; set; }
    public virtual Guid? LocationId { get; set; }
    public virtual DateTime? SchedualDate { get; set; }
    /// <summary>
    /// A null ProcessedQty is a different state from 0.
    /// </summary>
    public virtual double? ProcessedQty { get; set; }
    /// <summary>
    /// Both the dictionary and its values may be null.
    /// </summary>
    public Dictionary<string, string?>? CustomFields { get; set; }

    /// <summary>
    /// StringLength lets null through and fails validation only when a non-null value is over 255
    /// characters.
    /// </summary>
    [StringLength(255)]
    public virtual string? ItemCode { get; set; }
    [StringLength(255)]
    public virtual string? UnitCode { get; set; }
    [StringLength(255)]
    public virtual string? WarehouseCode { get; set; }
    [StringLength(255)]
    public virtual string? LocationCode { get; set; }
    [StringLength(255)]
    public virtual string? CorrelationalId { get; set; }
    /// <summary>
    /// This classification field and the six after it share one pattern: a 128-character limit and
    /// the same CustomModelField arguments.
    /// </summary>
    [CustomModelField(EnumDataTypes.Text, "True", "True", IsSpecificField = true)]
    [StringLength(128)]
    public virtual string? ItemGroupId { get; set; }
    [CustomModelField(EnumDataTypes.Text, "True", "True", IsSpecificField = true)]
    [StringLength(128)]
    public virtual string? ItemTypeId { get; set; }
    [CustomModelField(EnumDataTypes.Text, "True", "True", IsSpecificField = true)]
    [StringLength(128)]
    public virtual string? ItemGroupTypeId { get; set; }
    [CustomModelField(EnumDataTypes.Text, "True", "True", IsSpecificField = true)]
    [StringLength(128)]
    public virtual string? ProductTypeId { get; set; }
    [CustomModelField(EnumDataTypes.Text, "True", "True", IsSpecificField = true)]
    [StringLength(128)]
    public virtual string? ProductClassId { get; set; }
    [CustomModelField(EnumDataTypes.Text, "True", "True", IsSpecificField = true)]
    [StringLength(128)]
    public virtual string? ProductLineId { get; set; }
    [CustomModelField(EnumDataTypes.Text, "True", "True", IsSpecificField = true)]
    [StringLength(128)]
    public virtual string? SelectionCodeId { get; set; }
}
