/*
 * Keeps a fixed list of field descriptors for each supported order movement type, held in two
 * static instances, PR and PO. GetFields looks up the list by type.
 */
using CustomSharedLib.Enums;

namespace CustomSharedLib.OrdersHasApproval.Dtos;

public class OrderSpecificFields
{
    /// <summary>
    /// Private, so only the static instances declared inside this class can exist.
    /// </summary>
    private OrderSpecificFields(EnumOrderMovementTypes orderType, List<OrderSpecificFieldDto> fields)
    {
        OrderType = orderType;
        Fields = fields;
    }

    /// <summary>
    /// Returns the list held by the static instance itself, not a copy, and returns null for any
    /// type other than PR or PO.
    /// </summary>
    public static List<OrderSpecificFieldDto>? GetFields(EnumOrderMovementTypes orderType)
    {
        return orderType switch
        {
            EnumOrderMovementTypes.PR => PR.Fields,
            EnumOrderMovementTypes.PO => PO.Fields,
            _ => null
        };
    }

    public EnumOrderMovementTypes OrderType { get; set; }

    public List<OrderSpecificFieldDto> Fields { get; set; }
    public static readonly OrderSpecificFields PO = new(EnumOrderMovementTypes.PO,
        new List<OrderSpecificFieldDto>
        {
            new("SupplierId"),
            new("SupplierNotes",null,false)
        });

    public static readonly OrderSpecificFields PR = new(EnumOrderMovementTypes.PR,
        new List<OrderSpecificFieldDto>
        {
             new("DepartmentId"),
             new("Justification",null,false)
        });
}
