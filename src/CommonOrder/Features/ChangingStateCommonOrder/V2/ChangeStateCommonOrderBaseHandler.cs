/*
 * Changes the state of an order header and raises the domain events that go with the change.
 * Handle parses the id, loads the order, and stops early when the state already matches. Otherwise
 * it runs the overridable hooks around a call to the orders-has-approval service. When that call
 * reports saved changes, it copies the returned order onto the loaded one, attaches an operation
 * event plus state events, and may submit the order for approval. Subclasses plug in through the
 * virtual hooks, the event builders and the approval sender.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using BuildingBlocks.Core.Model;
using BuildingBlocks.Exceptions;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.ApprovalMatrixIntegration;
using CustomSharedLib.ApprovalMatrixIntegration.Features;
using CustomSharedLib.Configurations;
using CustomSharedLib.DomainEvents;
using CustomSharedLib.Enums;
using CustomSharedLib.Extensions;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Contracts;
using CustomSharedLib.OrdersHasApproval.Dtos;
using FluentValidation;
using MapsterMapper;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog.Context;

namespace CustomSharedLib.CommonOrder.Features.ChangingStateCommonOrder.V2;

/// <summary>
/// Generic over the header entity, its line type and the command; the constraints let one handler
/// body serve every order kind that derives from the shared header and line bases.
/// </summary>
public abstract class ChangeStateCommonOrderBaseHandler<TEntity, TItem, TOrder>
    : ICommandHandler<TOrder, (CommonOrderResult<TEntity> orderDto, bool stateChanged)>
    where TEntity : OrderWithAmountHeaderBase
    where TItem : OrderLineWithAmountBase
    where TOrder : ChangeStateCommonOrderBase<TEntity, TItem>
{
    private readonly CustomSharedDbContext _context;
    private readonly ILogger _logger;
    private readonly IMapper _mapper;
    private readonly IServiceProvider _sp;

    private readonly IOrdersHasApprovalService _ordersHasApprovalService;
    private readonly ICustomOrderValidation _customOrderValidation;
    private readonly ICommonOrder _commonOrdr;
    private readonly IApprovalMatrixHelper _approvalMatrixHelper;

    public ChangeStateCommonOrderBaseHandler(
        CustomSharedDbContext context, ILogger<ChangeStateCommonOrderBaseHandler<TEntity, TItem, TOrder>> logger,
        IMapper mapper, IServiceProvider serviceProvider)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _sp = serviceProvider;
        // Collaborators are resolved from the service provider at construction, so a missing
        // registration fails when the handler is created, not in Handle.
        _commonOrdr = _sp.GetRequiredService<ICommonOrder>();
        _customOrderValidation = _sp.GetRequiredService<ICustomOrderValidation>();
        _ordersHasApprovalService = _sp.GetRequiredService<IOrdersHasApprovalService>();
        _approvalMatrixHelper = _sp.GetRequiredService<IApprovalMatrixHelper>();
    }

    public virtual async Task<(CommonOrderResult<TEntity> orderDto, bool stateChanged)> Handle(
        TOrder r, CancellationToken cancellationToken)
    {
        _logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(ChangeStateCommonOrderBase<TEntity, TItem>), r);
        Guard.Against.Null(r, nameof(r));
        // The id arrives as a string; a non-GUID value fails with a validation error before any
        // database access.
        if (!Guid.TryParse(r.Id, out var Id))
        {
            throw new ValidationException("Id is invalid format ");
        }

        var entry = await _context.GetEntityByIdAsync<TEntity>(Id);
        if (entry == null)
        {
            throw new ServiceDomainException($"Not Found Record with id({Id}) !");
        }

        // Trim and lower-case make " Draft" equal "draft"; on a match the current order is
        // returned with false and no hook, service call or event runs.
        if (entry.StateId.Trim().ToLower() == r.stateId.Trim().ToLower())
        {
            return (_mapper.Map<CommonOrderResult<TEntity>>(entry), false);
        }

        await beforeChangeState(r);

        // The service performs the actual transition and returns both the resulting order and
        // whether it saved changes.
        var changeStateResult = await _ordersHasApprovalService.ChangeOrderState<TEntity>(
            Id, r.stateId, entry.FullNo, r.text, canReleasedDirectly: r.canReleasedDirectly);
        var stateChanged = changeStateResult.saveChanges;
        // Runs even when nothing was saved; the flag lets overrides tell the two cases apart.
        await afterChangeState(r, stateChanged);
        var trackedEntry = entry;
        // Mapped from the loaded order before entry may be replaced below; this DTO feeds the
        // operation event.
        var orderDto = _mapper.Map<CommonOrderResult<TEntity>>(entry);
        
        // Lines are loaded whether or not the state changed, because afterChangeStateAndEvents
        // receives them in both cases.
        var items = await _context.GetEntitiesAsync<TItem>(f => f.OrderId == Id);
        if (stateChanged)
        {
            entry = changeStateResult.order;
            orderDto.Items = new();
            orderDto.Items.AddRange(_mapper.Map<IEnumerable<CustomSharedOrderLineWithAmountResult>>(items));
            // Copies the property values of the order returned by the service into the
            // change-tracker entry of the loaded instance. From here on, entry refers to the
            // returned order, not the loaded one.
            _context.Set<TEntity>().Entry(trackedEntry).CurrentValues.SetValues(entry);
            // Event lines are the mapped result lines, with OrderItemId taken from each line's Id
            // and the price cast to nullable double; Distinct drops lines that are equal by value.
            CommonOrderOperationDomainEvent orderEvent = getCommonOrderOperationDomainEvent(
                r.orderModule,
                r.orderType,
                orderDto,
                EnumOrderMovementType.Approve,
                entry.StateId,
                EnumOperationType.Updated,
                r.SpecificFields,
                items: orderDto.Items
                    .Select(f => _mapper.Map<OrderOperationItemIntegrationDto>(f) with {
                        OrderItemId = f.Id,
                        Price = (double?)f.AmountDetails.Price
                        })
                    .Distinct()
                    .ToList()
                
                );
            // An override that returns null suppresses every event for this change, including the
            // state-specific ones from getOtherDomainEvents.
            if (orderEvent != null)
            {
                entry.AddDomainEvent(orderEvent);
                var otherEvents = await getOtherDomainEvents(entry, items, orderEvent);
                otherEvents.ForEach(entry.AddDomainEvent);
            }

            // Approval is submitted only when the new state is UnderApproving and the caller asked
            // for it. The state check is run on the order returned by the state change.
            if (CustomSharedLibExtensions.Equals2(entry.StateId, CustomTransactionStatus.UnderApproving.ToString()) && r.sendForApproval)
            {
                // Read from the optional "approveDefId" entry of SpecificFields; when absent the
                // value stays null and approval runs without a definition id.
                string approveDefId = null;
                {
                    if (r.SpecificFields is not null && r.SpecificFields.TryGetValue("approveDefId", out var _approveDefId))
                        approveDefId = _approveDefId;
                }
                await sendOrderForApproval(entry, approveDefId);
                // Set here as well because sendOrderForApproval assigns it only when the approval
                // template mapping succeeds.
                entry.ApproveDefinitionId = approveDefId;
                approveDefId = null;
            }
        }

        // The hook's returned tuple is ignored; only changes it makes to the passed entity or list
        // reach the result.
        await afterChangeStateAndEvents(entry, items, stateChanged);
        // Rebuilt from entry, which is the service's returned order when the state changed; this
        // replaces the earlier DTO and its populated Items list.
        orderDto = _mapper.Map<CommonOrderResult<TEntity>>(entry);

        return (orderDto, stateChanged);
    }

    protected virtual CommonOrderOperationDomainEvent getCommonOrderOperationDomainEvent(EnumOrderModule orderModule,
        EnumOrderMovementTypes OrderMovementType,
        CommonOrderResult<TEntity> entity, EnumOrderMovementType movementType,
        string status, EnumOperationType operationType,
        Dictionary<string, string> extraFields = null,
        List<Guid> subCorrelationalIds = null,
        List<OrderOperationItemIntegrationDto> items = null)
    {
        // Any movement type not named in the switch falls back to PurchaseRequest.
        var sourceModel = EnumOrderSourceModel.PurchaseRequest;
        switch (OrderMovementType)
        {
            case EnumOrderMovementTypes.PR:
                sourceModel = EnumOrderSourceModel.PurchaseRequest;
                break;
            case EnumOrderMovementTypes.PO:
                sourceModel = EnumOrderSourceModel.PurchaseOrder;
                break;
            case EnumOrderMovementTypes.PI:
                sourceModel = EnumOrderSourceModel.PurchaseInvoice;
                break;
            case EnumOrderMovementTypes.ReturnPO:
                sourceModel = EnumOrderSourceModel.ReturnPurchaseOrder;
                break;

            case EnumOrderMovementTypes.SO:
                sourceModel = EnumOrderSourceModel.SaleOrder;
                break;
            case EnumOrderMovementTypes.SQ:
                sourceModel = EnumOrderSourceModel.SaleQuotation;
                break;
            case EnumOrderMovementTypes.ReturnSO:
                sourceModel = EnumOrderSourceModel.ReturnSaleOrder;
                break;

            case EnumOrderMovementTypes.GD:
                sourceModel = EnumOrderSourceModel.GoodDeliveryNote;
                break;
            case EnumOrderMovementTypes.GR:
                sourceModel = EnumOrderSourceModel.GoodReceivedNote;
                break;
        }

        return CommonOrderOperationDomainEvent.GetDomainEvent(entity, orderModule, sourceModel, movementType,
            operationType, extraFields, subCorrelationalIds, items, status);
    }

    /// <summary>
    /// Returns false and changes nothing when the entity cannot be mapped to an approval template.
    /// </summary>
    protected virtual async Task<bool> sendOrderForApproval(TEntity entry, string? approveDefId)
    {
        var approvalTemplateDto = _mapper.Map<ApprovalTemplateDto>(entry);
        if (approvalTemplateDto is not null)
        {
            var exchangeRate = entry.ExchangeRate;
            // A zero or negative rate is treated as 1, which also prevents a division by zero.
            if (exchangeRate <= 0)
                exchangeRate = 1;
            // Amount in base terms: TotalAmount 1500 at rate 3 gives 500; rate 0 gives 1500; a
            // null total gives 0.
            var amount = (double)(entry.TotalAmount ?? 0) / exchangeRate;
            // The instance id is created only once, so a resubmitted order keeps the id it already
            // has.
            if (entry.ApprovalInstanceId == null)
            {
                entry.ApprovalInstanceId = Guid.NewGuid().ToString();
            }

            // The return-order flag defaults to false when null; the approval event is attached to
            // the order only if one is produced.
            var evt = await _approvalMatrixHelper.GetEvent<TEntity, ApprovalTemplateDto>(approvalTemplateDto,
                            entry.ApprovalInstanceId, amount, "",
                            entry.IsReturnOrder ?? false, true, urlPart: "", approvalDefinitionId: approveDefId);

            if (evt is not null)
            {
                entry.AddDomainEvent(evt);
            }

            entry.ApproveDefinitionId = approveDefId;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Default no-op; runs after the same-state check and before the service call, so an override
    /// that throws stops the change.
    /// </summary>
    protected virtual Task beforeChangeState(ChangeStateCommonOrderBase<TEntity, TItem> orderDto)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Default no-op hook, called after the service call with its saved flag.
    /// </summary>
    protected virtual Task afterChangeState(ChangeStateCommonOrderBase<TEntity, TItem> orderDto, bool stateChanged = true)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Default returns its inputs unchanged.
    /// </summary>
    protected virtual Task<(TEntity entity, List<TItem> items)> afterChangeStateAndEvents(TEntity entity,
        List<TItem> items, bool stateChanged = true)
    {
        return Task.FromResult((entity, items));
    }

    protected virtual Task<List<IDomainEvent>> getOtherDomainEvents(TEntity entity, List<TItem> items,
        CommonOrderOperationDomainEvent @event)
    {
        // Maps the state name to its approval state and picks the matching event. Each event gets
        // a shallow copy made with `with { }`, so later property assignments on the order do not
        // show in it. States without a case yield null.
        IDomainEvent stateChangedDomainEvent = CustomTransactionStatus.getStateByName(entity.StateId).State switch
        {
            EnumApprovalStates.Approved => new CommonOrderStateApprovedDomainEvent<TEntity, TItem>(
                entity with { }, items ?? new()),
            EnumApprovalStates.Released => new CommonOrderStateReleasedDomainEvent<TEntity, TItem>(
                entity with { }, items ?? new()),
            EnumApprovalStates.Confirmed => new CommonOrderStateConfirmedDomainEvent<TEntity, TItem>(
                entity with { }, items ?? new()),
            EnumApprovalStates.Rejected => new CommonOrderStateRejectedDomainEvent<TEntity, TItem>(entity with { },
                items ?? new()),
            EnumApprovalStates.Cancelled => new CommonOrderStateCancelledDomainEvent<TEntity, TItem>(
                entity with { }, items ?? new()),
            EnumApprovalStates.Closed => new CommonOrderStateClosedDomainEvent<TEntity, TItem>(entity with { },
                items ?? new()),
            EnumApprovalStates.UnderApproving => new CommonOrderStateApprovalRequestedDomainEvent<TEntity, TItem>(
                entity with { }, items ?? new()),
            _ => null
        };

        // The generic changed event is always listed first, followed by the state-specific one
        // when it exists.
        var orderChangedEvent =
            new CommonOrderStateChangedDomainEvent<TEntity, TItem>(entity with { }, items ?? new());
        var otherEvents = new List<IDomainEvent> { orderChangedEvent };
        if (stateChangedDomainEvent != null) otherEvents.Add(stateChangedDomainEvent);
        return Task.FromResult(otherEvents);
    }
}
