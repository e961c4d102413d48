/*
 * Extends the approval record with a document code read from the DocCodeAttribute on the entity
 * type, or "UNKNOWN" when the attribute is absent.
 */
using System.Reflection;
using CustomSharedLib.Configurations;
using CustomSharedLib.OrdersHasApproval.Models;

namespace CustomSharedLib.OrdersHasApproval;

public record HasApprovalResult<TEntity> : HasApproval
{
    public string DocCode
        => typeof(TEntity).GetCustomAttribute<DocCodeAttribute>()?.Name ?? "UNKNOWN";
}
