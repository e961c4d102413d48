/*
 * Declares an empty record that inherits every member of HasApprovalResult<TEntity>.
 */
using Microsoft.AspNetCore.Http;

namespace CustomSharedLib.OrdersHasApproval.Dtos;
public record OrderStateResultDto<TEntity> : HasApprovalResult<TEntity>
{
}
