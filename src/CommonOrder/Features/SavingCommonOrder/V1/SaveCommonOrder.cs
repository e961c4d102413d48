/*
 * Declares a generic save command for order headers that have amount lines, created and updated
 * domain events that carry an order with its lines, and a base validator for that command.
 */
#region Using Directives

using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;

using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;

using CustomSharedLib.Enums;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Dtos;

using FluentValidation;
#endregion


namespace CustomSharedLib.CommonOrder.Features.SavingCommonOrder.V1
{
    /// <summary>
    /// Handling the command yields a CommonOrderResult of the header type. When omitted, isAdd is
    /// true and obj is null.
    /// </summary>
    public abstract record SaveCommonOrderBase<TEntity, TItem>(
        EnumOrderMovementTypes orderType, CommonEditOrderRequest req, bool isAdd = true, object obj = null
        ) : ICommand<CommonOrderResult<TEntity>>
        where TEntity : OrderWithAmountHeaderBase
        where TItem : OrderLineWithAmountBase;

    /// <summary>
    /// Holds the header together with its line list.
    /// </summary>
    public record CommonOrderCreatedDomainEvent<TEntity, TItem>(TEntity Order, List<TItem> Items)
        : IDomainEvent;

    public record CommonOrderUpdatedDomainEvent<TEntity, TItem>(TEntity Order, List<TItem> Items)
        : IDomainEvent;

    public abstract class SaveCommonOrderBaseValidator<TEntity, TItem> : AbstractValidator<SaveCommonOrderBase<TEntity, TItem>>
        where TEntity : OrderWithAmountHeaderBase
        where TItem : OrderLineWithAmountBase
    {
        /// <summary>
        /// Registers no rules, so the validator accepts any command unless a derived class adds
        /// rules.
        /// </summary>
        public SaveCommonOrderBaseValidator()
        {
        }
    }
}
