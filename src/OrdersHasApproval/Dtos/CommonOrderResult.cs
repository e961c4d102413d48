/*
 * Represents an order header result with amounts that also carries its order lines, each with
 * amounts, in a settable list that starts empty rather than null.
 */
using System.ComponentModel.DataAnnotations.Schema;
using CustomSharedLib.OrdersHasApproval.Dtos;

namespace CustomSharedLib.OrdersHasApproval.Dtos;

public record CommonOrderResult<TEntity> : CustomSharedOrderHeaderWithAmountResult<TEntity>
{
    private List<CustomSharedOrderLineWithAmountResult> items = new List<CustomSharedOrderLineWithAmountResult>();

    public List<CustomSharedOrderLineWithAmountResult> Items { get => items; set => items = value; }
}
