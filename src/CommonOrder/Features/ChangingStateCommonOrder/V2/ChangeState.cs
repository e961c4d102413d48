/*
 * Defines the shared command for moving an order to a new state: an abstract record carrying the
 * order type, module, order Id, target state Id, decision text, extra named fields and two flags,
 * whose handler answers with a tuple of an order result and a bool. Concrete commands derive from
 * it and fix the header and line entity types. Its validator adds no rules of its own.
 */
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using BuildingBlocks.Exceptions;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.Enums;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Dtos;
using CustomSharedLib.OrdersHasApproval.Models;
using FluentValidation;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;

namespace CustomSharedLib.CommonOrder.Features.ChangingStateCommonOrder.V2;

/// <summary>
/// The record has no primary constructor, so the explicit constructor and Deconstruct below supply
/// what a positional record would generate.
/// </summary>
public abstract record ChangeStateCommonOrderBase<TEntity, TItem> : ICommand<(CommonOrderResult<TEntity>, bool)>, IInternalCommand
    where TEntity : OrderWithAmountHeaderBase
    where TItem : OrderLineWithAmountBase
{
    /// <summary>
    /// When callers omit the last two arguments, both sendForApproval and canReleasedDirectly are
    /// true.
    /// </summary>
    protected ChangeStateCommonOrderBase(
        EnumOrderMovementTypes orderType,
        EnumOrderModule orderModule,
        string Id, string stateId, string text,
        Dictionary<string, string> SpecificFields,
        bool sendForApproval = true,
        bool canReleasedDirectly = true)
    {
        this.orderType = orderType; this.orderModule = orderModule;
        this.Id = Id; this.stateId = stateId; this.text = text;
        this.SpecificFields = SpecificFields;
        this.sendForApproval = sendForApproval;
        this.canReleasedDirectly = canReleasedDirectly;
    }

    public EnumOrderMovementTypes orderType { get; init; }

    public EnumOrderModule orderModule { get; init; }

    public string Id { get; init; } = null!;

    public string stateId { get; init; } = null!;

    /// <summary>
    /// نص القرار
    /// </summary>
    public string text { get; init; } = null!;

    /// <summary>
    /// SpecificFields has no initializer, so it holds exactly what the constructor receives, which
    /// can be null.
    /// </summary>
    public Dictionary<string, string> SpecificFields { get; init; }

    public bool sendForApproval { get; init; }
    public bool canReleasedDirectly { get; init; }

    /// <summary>
    /// Lets callers unpack a command positionally, as in var (type, module, id, state, text,
    /// fields, send, direct) = cmd; the out parameters follow the constructor's order.
    /// </summary>
    public void Deconstruct(
        out EnumOrderMovementTypes orderType,
        out EnumOrderModule orderModule,
        out string Id, out string stateId, out string text,
        out Dictionary<string, string> SpecificFields,
        out bool sendForApproval,
        out bool canReleasedDirectly)
    {
        orderType = this.orderType; orderModule = this.orderModule;
        Id = this.Id; stateId = this.stateId; text = this.text;
        SpecificFields = this.SpecificFields;
        sendForApproval = this.sendForApproval;
        canReleasedDirectly = this.canReleasedDirectly;
    }
}

public abstract class ChangeStateCommonOrderBaseValidator<TEntity, TItem> : AbstractValidator<ChangeStateCommonOrderBase<TEntity, TItem>>
    where TEntity : OrderWithAmountHeaderBase
    where TItem : OrderLineWithAmountBase
{
    /// <summary>
    /// With an empty constructor every command passes, unless a derived validator adds RuleFor
    /// calls in its own constructor.
    /// </summary>
    public ChangeStateCommonOrderBaseValidator()
    {
    }
}
