/*
 * Enumerates order movement types. Most inventory types and PPO carry a series attribute holding a
 * string prefix such as "INV-TR-". MR and CR also carry WarehouseCommonOrderTrans(true).
 * Attributes are read through reflection, so members without them carry neither.
 */
namespace CustomSharedLib.Enums;

public enum EnumOrderMovementTypes
{
    /// <summary>
    /// Values are implicit from 0 in declaration order, so inserting or reordering members changes
    /// the numeric value of every later member.
    /// </summary>
    None,
    PR,
    PI,
    PO,
    GR,
    GD,
    [WarehouseCommonOrderTransSeries("INV-TR-")]
    IT,
    [WarehouseCommonOrderTransSeries("INV-ADJ-")]
    IA,
    [WarehouseCommonOrderTrans(true)]
    [WarehouseCommonOrderTransSeries("INV-MR-")]
    MR,
    SQ,
    SO,
    ReturnPO,
    ReturnSO,
    [WarehouseCommonOrderTransSeries("INV-CC-")]
    CC,
    CCA,
    [WarehouseCommonOrderTransSeries("INV-MRP-")]
    MRP,
    [WarehouseCommonOrderTrans(true)]
    [WarehouseCommonOrderTransSeries("INV-CR-")]
    CR,
    [WarehouseCommonOrderTransSeries("INV-CRP-")]
    CRP,
    [WarehouseCommonOrderTransSeries("INV-TRR-")]
    ITR,
    [WarehouseCommonOrderTransSeries("PPO-")]
    PPO
}
