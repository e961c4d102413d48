/*
 * Declares eight generic domain event records, one per order state outcome, each carrying the
 * order entity and its items as positional properties. They all share one shape, so subscribers
 * tell transitions apart only by event type.
 */
using BuildingBlocks.Core.Event;

namespace CustomSharedLib.CommonOrder.Features.ChangingStateCommonOrder.V2;

#region DomainEvent
/// <summary>
/// Record equality compares the Items list by reference, so two events holding equal but distinct
/// lists are unequal.
/// </summary>
public record CommonOrderStateChangedDomainEvent<TEntity, TItem>(TEntity Order, List<TItem> Items) : IDomainEvent;
public record CommonOrderStateApprovedDomainEvent<TEntity, TItem>(TEntity Order, List<TItem> Items) : IDomainEvent;
public record CommonOrderStateReleasedDomainEvent<TEntity, TItem>(TEntity Order, List<TItem> Items) : IDomainEvent;
public record CommonOrderStateConfirmedDomainEvent<TEntity, TItem>(TEntity Order, List<TItem> Items) : IDomainEvent;
public record CommonOrderStateRejectedDomainEvent<TEntity, TItem>(TEntity Order, List<TItem> Items) : IDomainEvent;
public record CommonOrderStateCancelledDomainEvent<TEntity, TItem>(TEntity Order, List<TItem> Items) : IDomainEvent;
public record CommonOrderStateClosedDomainEvent<TEntity, TItem>(TEntity Order, List<TItem> Items) : IDomainEvent;
public record CommonOrderStateApprovalRequestedDomainEvent<TEntity, TItem>(TEntity Order, List<TItem> Items) : IDomainEvent;
#endregion
