using System.Threading.Tasks;
using CustomSharedLib.OrdersHasApproval.Models;


namespace CustomSharedLib.OrdersHasApproval.Contracts
{
    /// <summary>
    /// Service for managing orders that require approval.
    /// This service provides methods to change the state of orders, handle recurring orders,
    /// and perform validations on order headers and data.
    /// </summary>
    public interface IOrdersHasApprovalService
    {
        /// <summary>
        /// Method to change the state of an entity that has approval.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <param name="Id"></param>
        /// <param name="StateId"></param>
        /// <param name="RecordFlag"></param>
        /// <param name="text"></param>
        /// <param name="docCode"></param>
        /// <param name="canReleasedDirectly"></param>
        /// <param name="canApproveDirectly"></param>
        /// <returns></returns>
        Task<(bool saveChanges, TEntity order)> ChangeOrderState<TEntity>(Guid Id, string StateId, string RecordFlag, string text, string? docCode = null, bool canReleasedDirectly = false, bool canApproveDirectly = false)
            where TEntity : HasApproval;
    }
}
