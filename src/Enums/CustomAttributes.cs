/*
 * Defines two attributes that are read from members of EnumOrderMovementTypes, and
 * OrderMovementType, a fixed set of named instances, one per movement code. IsNonEntry and
 * GetOrderTypeSeries find the enum field by its member name through reflection and return that
 * member's flag or series string. When the field or the attribute is missing they fall back to
 * false or null. getOrderTypeName maps a code to the Name of its matching static instance.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Reflection;

namespace CustomSharedLib.Enums;

/// <summary>
/// Flag read by IsNonEntry; only a member that carries this attribute with true counts as
/// non-entry.
/// </summary>
public class WarehouseCommonOrderTransAttribute : System.Attribute
{
    private readonly bool isWarehouseCommonOrder;

    public bool IsWarehouseCommonOrder => isWarehouseCommonOrder;

    public WarehouseCommonOrderTransAttribute(bool isWarehouseCommonOrder)
    {
        this.isWarehouseCommonOrder = isWarehouseCommonOrder;
    }
}

/// <summary>
/// Holds the series string that GetOrderTypeSeries returns for the enum member it decorates; the
/// value is stored exactly as given, null included.
/// </summary>
public class WarehouseCommonOrderTransSeriesAttribute : System.Attribute
{
    private readonly string _series;

    public string Series => _series;

    public WarehouseCommonOrderTransSeriesAttribute(string series)
    {
        _series = series;
    }
}
/// <summary>
/// NotMapped keeps EF Core from treating this class as an entity when it appears on mapped types.
/// </summary>
[NotMapped]
public class OrderMovementType
{
    /// <summary>
    /// Each instance pairs an enum code with a Name (no spaces, also returned by ToString) and a
    /// display Description. The constructor is private, so outside code cannot create instances
    /// beyond these ten.
    /// </summary>
    public static readonly OrderMovementType Adjustment = new OrderMovementType(EnumOrderMovementTypes.IA, "InventoryAdjustment", "Inventory Adjustment");
    public static readonly OrderMovementType Transfer = new OrderMovementType(EnumOrderMovementTypes.IT, "InventoryTransfer", "Inventory Transfer");
    public static readonly OrderMovementType CycleCounting = new OrderMovementType(EnumOrderMovementTypes.CC, "CycleCounting", "Cycle Counting");
    public static readonly OrderMovementType CycleCountingAdjustment = new OrderMovementType(EnumOrderMovementTypes.CCA, "CycleCountingAdjustment", "Cycle Counting Adjustment");
    public static readonly OrderMovementType ConsumableRequest = new OrderMovementType(EnumOrderMovementTypes.CR, "ConsumableRequest", "Consumable Request");
    public static readonly OrderMovementType ConsumableRequestProcessing = new OrderMovementType(EnumOrderMovementTypes.CRP, "ConsumableRequestProcessing", "Consumable Request Processing");
    public static readonly OrderMovementType MaterialRequest = new OrderMovementType(EnumOrderMovementTypes.MR, "MaterialRequest", "Materials Request");
    public static readonly OrderMovementType MaterialIssue = new OrderMovementType(EnumOrderMovementTypes.MRP, "MaterialIssue", "Materials Issuance");
    public static readonly OrderMovementType TransferReceipt = new OrderMovementType(EnumOrderMovementTypes.ITR, "TransferReceipt", "Transfer Receipt");
    public static readonly OrderMovementType ProposedPO = new OrderMovementType(EnumOrderMovementTypes.PPO, "ProposedPO", "Proposed Purchase order");
    public EnumOrderMovementTypes Code { get; private set; }
    public string Name { get; private set; }
    public string Description { get; private set; }

    private OrderMovementType(EnumOrderMovementTypes code, string name, string description)
    {
        Name = name;
        Description = description;
        Code = code;
    }

    public override string ToString()
    {
        return Name;
    }

    /// <summary>
    /// The field is looked up by the value's name. A value with no declared member, such as a cast
    /// integer, has no matching field and returns false. A member without the attribute, or with it
    /// set to false, also returns false.
    /// </summary>
    public static bool IsNonEntry(EnumOrderMovementTypes orderType)
    {
        var field = typeof(EnumOrderMovementTypes).GetField(orderType.ToString());
        var attribute = field?.GetCustomAttribute<WarehouseCommonOrderTransAttribute>();
        return attribute != null && attribute.IsWarehouseCommonOrder;
    }

    /// <summary>
    /// Takes the member name as a string and matches it exactly and case-sensitively: "IA" finds
    /// the IA member, while "ia" or "Adjustment" return null. A null orderType makes GetField
    /// throw.
    /// </summary>
    public static string GetOrderTypeSeries(string orderType)
    {
        var field = typeof(EnumOrderMovementTypes).GetField(orderType);
        var attribute = field?.GetCustomAttribute<WarehouseCommonOrderTransSeriesAttribute>();
        return attribute?.Series;
    }

    /// <summary>
    /// Returns the static instance's Name, so IA gives "InventoryAdjustment" and MRP gives
    /// "MaterialIssue". Any value not listed returns null, so a code added to the enum also needs
    /// an arm here.
    /// </summary>
    public static string getOrderTypeName(EnumOrderMovementTypes orderType)
    {
        return orderType switch
        {
            EnumOrderMovementTypes.IA => OrderMovementType.Adjustment.Name,
            EnumOrderMovementTypes.IT => OrderMovementType.Transfer.Name,
            EnumOrderMovementTypes.CC => OrderMovementType.CycleCounting.Name,
            EnumOrderMovementTypes.CCA => OrderMovementType.CycleCountingAdjustment.Name,
            EnumOrderMovementTypes.CR => OrderMovementType.ConsumableRequest.Name,
            EnumOrderMovementTypes.CRP => OrderMovementType.ConsumableRequestProcessing.Name,
            EnumOrderMovementTypes.MR => OrderMovementType.MaterialRequest.Name,
            EnumOrderMovementTypes.MRP => OrderMovementType.MaterialIssue.Name,
            EnumOrderMovementTypes.ITR => OrderMovementType.TransferReceipt.Name,
            EnumOrderMovementTypes.PPO => OrderMovementType.ProposedPO.Name,
            _ => null,
        };
    }
}
