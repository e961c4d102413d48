/*
 * Integration tests that drive sales orders through their state machine and check the results
 * against the running host. Orders move through the gRPC order client, the MediatR commands, the
 * approval service and the order handler. The tests read back stored orders, document logs and the
 * events captured by the in-process bus. All tests share one host through the class fixture, so
 * data and published events pile up across tests. Every check is therefore keyed on the id of an
 * order the test created itself. Add always ensures the approval matrix first, because sending an
 * order for approval needs a matching matrix row.
 */
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.EventBus;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using BuildingBlocks.ServiceContracts.IntegrationEvents.GarbedexFinanceIntegration;
using BuildingBlocks.ServiceContracts.IntegrationEvents.LordezoWarehouse;
using BuildingBlocks.ServiceContracts.IntegrationEvents.WorkflowService.ApprovalInstances;
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using CustomSharedLib.CommonOrder;
using CustomSharedLib.CommonOrder.Features.ChangingStateCommonOrder.V1;
using CustomSharedLib.CommonOrder.Features.GettingCommonOrder.V1;
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentLogInfo.Models;
using CustomSharedLib.DomainEvents;
using CustomSharedLib.Enums;
using CustomSharedLib.FinanceIntegrationConfigs;
using CustomSharedLib.OrdersHasApproval.Contracts;
using CustomSharedLib.OrdersHasApproval.Dtos;
using Grpc.Core;
using Host;
using Host.Grpc;
using MapsterMapper;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Order = App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderHeaderResponse;

namespace CustomSharedLib.Tests;

/// <summary>Order state changes (#11): the approval machine, the MediatR order templates and the order events.</summary>
public class OrderStateTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public OrderStateTests(HostFixture host) => _host = host;

    /// <summary>
    /// Resolves a fresh gRPC client from the shared fixture on each access, so no client state
    /// carries between calls.
    /// </summary>
    private SampleOrderGrpc.SampleOrderGrpcClient Orders => _host.Grpc<SampleOrderGrpc.SampleOrderGrpcClient>();

    // The host sends an order for approval on Under Approving: the matrix has a row for its amount.
    private async Task<Order> Add()
    {
        // The matrix must exist before the order reaches Under Approving; otherwise sending it for
        // approval has no row to pick.
        await EnsureApprovalMatrix();
        // Later assertions expect this order to carry lines priced 10 and 5 and a total of 25.
        return (await Orders.AddAsync(OrderTests.NewOrder((2, 10), (1, 5)))).Data;
    }

    /// <summary>
    /// OtherText carries free text with the move; the cancel test shows it ends up as the cancel
    /// reason.
    /// </summary>
    private async Task<Order> Move(string id, string state, string text = "")
        => (await Orders.ChangeStateAsync(new CommonChangeOrderStateRequest { Id = id, StateId = state, OtherText = text })).Data;

    /// <summary>
    /// A refused move surfaces as an RpcException, and its Status.Detail holds the server's
    /// message. Callers match on a fragment of that text, such as "not approved".
    /// </summary>
    private async Task<string> Refused(string id, string state)
        => (await Assert.ThrowsAsync<RpcException>(() => Move(id, state))).Status.Detail;

    /// <summary>
    /// The bus keeps every event published since the host started, across all tests, so the
    /// predicate must pin the event to this test's order.
    /// </summary>
    private List<T> Published<T>(Func<T, bool> match) => _host.Services.GetRequiredService<InProcessBus>().Published.OfType<T>().Where(match).ToList();

    [Fact]
    public async Task Change_state_walks_an_order_from_draft_to_closed_with_flags_dates_and_log()
    {
        var order = await Add();
        var confirmed = await Move(order.Id, "Confirmed");
        var sent = await Move(order.Id, "Under Approving");
        var approved = await Move(order.Id, "Approved");
        var released = await Move(order.Id, "Released");

        Assert.True(confirmed.IsConfirmed);
        Assert.Equal("Under Approving", sent.StateId);
        Assert.True(sent.SentToApprove);
        Assert.False(string.IsNullOrEmpty(sent.ApprovalInstanceId));
        Assert.False(string.IsNullOrEmpty(approved.ApprovedDate));
        Assert.Equal("Released", released.StateId);
        Assert.False(string.IsNullOrEmpty(released.ReleasedDate));
        Assert.Equal(2, released.Items.Count);
        // Asking for the state the order already holds succeeds and returns the same state. The
        // log count below shows that this repeat is not logged again.
        Assert.Equal("Released", (await Move(order.Id, "Released")).StateId);
        // A released order is read-only: both an edit and a cancel are refused with a message that
        // mentions "released".
        Assert.Contains("released", (await Assert.ThrowsAsync<RpcException>(() => Orders.UpdateAsync(new CommonEditOrderRequest { Id = order.Id }).ResponseAsync)).Status.Detail);
        Assert.Contains("released", await Refused(order.Id, "Cancelled"));

        // The first close attempt stops at a confirmation warning. Registering an ignore for
        // "State:Closed" on this order id lets the retry go through.
        Assert.Contains("Are you sure", await Refused(order.Id, "Closed"));
        await _host.Grpc<GrpcWarningIgnore.GrpcWarningIgnoreClient>().AddAsync(new AddWarningIgnoreRequest { ModelName = "x", TransactionId = order.Id, TheValue = "State:Closed" });
        var closed = await Move(order.Id, "Closed");
        Assert.True(closed.IsClosed);
        Assert.False(string.IsNullOrEmpty(closed.ClosedDate));
        Assert.Contains("closed", await Refused(order.Id, "Draft"));

        // Six moves succeeded, but the repeated Released changed nothing. Only five ChangeState
        // log rows are expected: Confirmed, Under Approving, Approved, Released and Closed.
        var states = await _host.InScope(sp => sp.GetRequiredService<CustomSharedDbContext>().Set<DocumentLogInfo.Models.DocumentLogs>()
            .Where(l => l.RecordId == Guid.Parse(order.Id) && l.LogType == EnumDocumentLogType.ChangeState).CountAsync());
        Assert.Equal(5, states);
        // The StateChanged events must arrive in the same order as the moves, and each one must
        // carry both order lines.
        var events = Published<OrderOperationIntegrationEvent>(e => e.operationRecordId == order.Id && e.operationType == EnumOperationType.StateChanged);
        Assert.Equal([EnumOperationState.Confirmed, EnumOperationState.UnderApproving, EnumOperationState.Approved, EnumOperationState.Released, EnumOperationState.Closed],
            events.Select(e => e.operationRecordState));
        Assert.All(events, e => Assert.Equal(2, e.items.Count));
    }

    [Fact]
    public async Task Draft_withdraws_a_sent_order_and_a_direct_release_clears_its_rejection()
    {
        var sent = await Add();
        await Move(sent.Id, "Confirmed");
        await Move(sent.Id, "Under Approving");
        // Moving a sent order back to Draft withdraws it and clears SentToApprove. The order can
        // then be confirmed again as usual.
        var draft = await Move(sent.Id, "Draft");
        Assert.Equal(("Draft", false), (draft.StateId, draft.SentToApprove));
        Assert.Equal("Confirmed", (await Move(sent.Id, "Confirmed")).StateId);

        var rejected = await Add();
        foreach (var state in new[] { "Confirmed", "Under Approving", "Rejected" }) await Move(rejected.Id, state);
        // The command with canReleasedDirectly skips the approval chain and releases a Rejected
        // order. The reread order shows the IsRejected flag cleared.
        await _host.InScope(sp => sp.GetRequiredService<IMediator>().Send(new ChangeSalesOrderState(rejected.Id, "Released", canReleasedDirectly: true)));
        var released = (await Orders.GetByIdAsync(new() { Id = rejected.Id })).Data;
        Assert.Equal(("Released", false), (released.StateId, released.IsRejected));
    }

    /// <summary>
    /// Each case starts from a fresh Draft order and pairs a target state with a fragment of the
    /// expected refusal. "unapprove" is a command the state endpoint accepts, and "Shipped" is not
    /// a known state at all.
    /// </summary>
    [Theory]
    [InlineData("Approved", "not confirmed")]
    [InlineData("Released", "not approved")]
    [InlineData("Rejected", "not under approving")]
    [InlineData("Under Approving", "not Confirmed")]
    [InlineData("Closed", "not approved")]
    [InlineData("unapprove", "not approved/sent")]
    [InlineData("Shipped", "Unknown state")]
    public async Task Change_state_refuses_a_move_the_draft_cannot_make(string state, string error)
    {
        var order = await Add();
        Assert.Contains(error, await Refused(order.Id, state));
        // A refused move must leave the stored order untouched, still in Draft.
        Assert.Equal("Draft", (await Orders.GetByIdAsync(new() { Id = order.Id })).Data.StateId);
    }

    [Fact]
    public async Task Rejected_cancelled_and_unapproved_orders_take_their_flags()
    {
        var rejected = await Add();
        await Move(rejected.Id, "Confirmed");
        await Move(rejected.Id, "Under Approving");
        // Rejection also clears IsConfirmed. That is why the next send for approval fails with
        // "not Confirmed" until the order is confirmed again.
        var r = await Move(rejected.Id, "Rejected");
        Assert.True(r.IsRejected);
        Assert.False(r.IsConfirmed);
        Assert.Contains("not Confirmed", await Refused(rejected.Id, "Under Approving"));

        // A Draft order can be cancelled straight away; the reason passed as OtherText is stored
        // as CancelReason.
        var cancelled = await Move((await Add()).Id, "Cancelled", "no stock");
        Assert.True(cancelled.IsCancelled);
        Assert.Equal("no stock", cancelled.CancelReason);
        Assert.False(string.IsNullOrEmpty(cancelled.CancelledDate));

        var approved = await Add();
        await Move(approved.Id, "Confirmed");
        await Move(approved.Id, "Under Approving");
        Assert.True((await Move(approved.Id, "Approved")).CanUnApprove);
        // An approved order cannot be cancelled directly. "unapprove" takes it back to Confirmed
        // and clears IsApproved.
        Assert.Contains("cannot be cancelled", await Refused(approved.Id, "Cancelled"));
        var back = await Move(approved.Id, "unapprove");
        Assert.Equal("Confirmed", back.StateId);
        Assert.False(back.IsApproved);
    }

    [Fact]
    public async Task Approval_service_releases_directly_and_leaves_saving_to_the_caller()
    {
        var order = await Add();
        // The service changes a tracked Draft order straight to Released and reports that changes
        // are pending. It does not save them. The AsNoTracking read goes to the database and still
        // finds Draft, which proves the save is left to the caller.
        var (changed, state, stored) = await _host.InScope(async sp =>
        {
            var result = await sp.GetRequiredService<IOrdersHasApprovalService>()
                .ChangeOrderState<SalesOrder>(Guid.Parse(order.Id), "Released", order.FullNo, "", canReleasedDirectly: true);
            var db = sp.GetRequiredService<CustomSharedDbContext>();
            return (result.saveChanges, result.order.StateId, (await db.Set<SalesOrder>().AsNoTracking().SingleAsync(o => o.Id == result.order.Id)).StateId);
        });
        Assert.True(changed);
        Assert.Equal("Released", state);
        Assert.Equal("Draft", stored);
    }

    [Fact]
    public async Task Release_builds_the_stock_event_for_an_order_type_that_moves_stock()
    {
        var so = await Add();
        var pr = await Add();
        foreach (var id in new[] { so.Id, pr.Id })
            foreach (var state in new[] { "Confirmed", "Under Approving", "Approved" }) await Move(id, state);

        // Sets the handler's module and movement type before ChangeState, because these choose
        // which stock event is built. .Result waits on the call synchronously, and Item3 of the
        // returned tuple is the domain event. That event is cast by the caller.
        object Release(IServiceProvider sp, string id, EnumOrderMovementTypes type)
        {
            var orders = sp.GetRequiredService<ICommonOrderGrpcServerHandling<SalesOrder, SalesOrderLine>>();
            orders.OrderModule = BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums.EnumOrderModule.Sales;
            orders.OrderMovementType = type;
            return orders.ChangeState(new CommonChangeOrderStateRequest { Id = id, StateId = "Released" }).Result.Item3;
        }
        // Both orders are released from Approved. Only the SO movement type yields an event tied
        // to its order: a Delivery with the order's total and lines. The PR event has no source
        // order id.
        var stock = (CreateOrderToProcessStockDomainEvent)await _host.InScope(sp => Task.FromResult(Release(sp, so.Id, EnumOrderMovementTypes.SO)));
        var none = (CreateOrderToProcessStockDomainEvent)await _host.InScope(sp => Task.FromResult(Release(sp, pr.Id, EnumOrderMovementTypes.PR)));

        Assert.Equal("SalesOrder", stock.OrderDocCode);
        Assert.Equal(EnumWarehousingOrderType.Delivery, stock.WarehousingOrderType);
        Assert.Equal(so.Id, stock.SourceOrderId);
        Assert.Equal(25m, stock.TotalAmount);
        // Items are compared as sorted sets of line ids, because neither side promises an order.
        Assert.Equal(so.Items.Select(i => Guid.Parse(i.Id)).Order(), stock.Items.Select(i => i.SourceOrderItemId.Value).Order());
        Assert.Null(none.SourceOrderId);
    }

    /// <summary>
    /// Safe to call repeatedly: the rows are added only when no SALESORDER row exists yet, so the
    /// shared database keeps one pair. The tests expect def-9, the 1000 row, for a 25 order rather
    /// than def-small, the 20 row.
    /// </summary>
    private Task EnsureApprovalMatrix() => _host.InScope(async sp =>
    {
        var db = sp.GetRequiredService<CustomSharedDbContext>();
        if (!await db.Set<ApprovalModels>().AnyAsync(m => m.DocCode == "SALESORDER"))
        {
            db.Add(new ApprovalModels("x", "SalesOrder", "SALESORDER", "def-9", "Order {{orderNo}}", "Please approve {{orderNo}}", "http://erp/{{id}}", 1000, ""));
            db.Add(new ApprovalModels("x", "SalesOrder", "SALESORDER", "def-small", "Order {{orderNo}}", "Please approve {{orderNo}}", "http://erp/{{id}}", 20, ""));
        }
        return await db.SaveChangesAsync();
    });

    [Fact]
    public async Task Host_change_state_sends_the_approval_request_for_the_amount_and_the_stock_event_on_release()
    {
        var order = await Add();
        await Move(order.Id, "Confirmed");
        await Move(order.Id, "Under Approving");
        // Exactly one approval request is published for this order. Its Details text includes the
        // order number and the local amount of 25.
        var request = Assert.Single(Published<RequestForApprovalInstanceCreatedIntegrationEvent>(e => e.Id == Guid.Parse(order.Id)));
        Assert.Equal("def-9", request.ApprovalDefinitionId);
        Assert.Contains($"Order No    : {order.FullNo}", request.Details);
        Assert.Contains("Local Amount: 25", request.Details);

        await Move(order.Id, "Approved");
        Assert.Equal("Released", (await Move(order.Id, "Released")).StateId);
        // After release the stored StateId is Released, while the displayed State reads "Pending
        // Delivery".
        Assert.Equal("Pending Delivery", (await Orders.GetByIdAsync(new() { Id = order.Id })).Data.State);
        // The release through the host publishes exactly one stock integration event for the
        // order, tagged with the Sales module.
        var stock = Assert.Single(Published<CreateOrderToProcessStockIntegrationEvent>(e => e.SourceOrderId == order.Id));
        Assert.Equal(BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums.EnumOrderModule.Sales, stock.SourceModule);
        Assert.Equal(25m, stock.TotalAmount);
        Assert.Equal(2, stock.Items.Count);
    }

    [Fact]
    public async Task V2_change_state_command_sends_the_order_for_approval_and_raises_its_events()
    {
        await EnsureApprovalMatrix();
        var order = await Add();
        var mediator = (IServiceProvider sp) => sp.GetRequiredService<IMediator>();

        await _host.InScope(sp => mediator(sp).Send(new ChangeSalesOrderState(order.Id, "Confirmed")));
        // The command returns the updated order and a flag that says whether the state actually
        // changed.
        var (sent, changed) = await _host.InScope(sp => mediator(sp).Send(new ChangeSalesOrderState(order.Id, "Under Approving")));

        Assert.True(changed);
        Assert.Equal("Under Approving", (await Orders.GetByIdAsync(new() { Id = order.Id })).Data.StateId);
        var request = Assert.Single(Published<RequestForApprovalInstanceCreatedIntegrationEvent>(e => e.Id == sent.Id));
        Assert.Equal("def-9", request.ApprovalDefinitionId);
        // The approval request's RecordId must equal the ApprovalInstanceId stored on the order,
        // which links the request to the order.
        Assert.Equal(sent.ApprovalInstanceId, request.RecordId);
        var operation = Assert.Single(Published<OrderOperationIntegrationEvent>(e => e.operationRecordId == order.Id && e.operationRecordState == EnumOperationState.UnderApproving));
        // Through this command path the operation event for Under Approving is typed Updated, not
        // StateChanged. It carries the total and the line prices.
        Assert.Equal(EnumOperationType.Updated, operation.operationType);
        Assert.Equal(25m, operation.TotalAmount);
        Assert.Equal([5d, 10d], operation.items.Select(i => i.Price.Value).Order());
        // Repeating the move, here spelled in lower case, reports no change.
        var (_, again) = await _host.InScope(sp => mediator(sp).Send(new ChangeSalesOrderState(order.Id, "under approving")));
        Assert.False(again);
    }

    [Fact]
    public async Task Save_command_adds_and_updates_an_order_and_the_query_reads_it()
    {
        // The first SaveSalesOrder adds a new order. The second one is passed false and updates
        // the order's notes and appends a line.
        var added = await _host.InScope(sp => sp.GetRequiredService<IMediator>().Send(new SaveSalesOrder(OrderTests.NewOrder((3, 4)))));
        var update = new CommonEditOrderRequest { Id = added.Id.ToString(), CommonReq = new EditOrderHeaderRequest { Notes = "via command" } };
        update.Items.Add(OrderTests.Line(1, 2));
        await _host.InScope(sp => sp.GetRequiredService<IMediator>().Send(new SaveSalesOrder(update, false)));

        var read = (await Orders.GetByIdAsync(new() { Id = added.Id.ToString() })).Data;
        Assert.Equal("via command", read.Notes);
        // Line numbers 1 and 2 show that the update kept the existing line and added the new one
        // beside it.
        Assert.Equal([1, 2], read.Items.Select(i => i.LineNo).Order());
        // Adding and then updating publishes a single operation event for this order, in Draft
        // state.
        var created = Assert.Single(Published<OrderOperationIntegrationEvent>(e => e.operationRecordId == added.Id.ToString()));
        Assert.Equal(EnumOperationState.Draft, created.operationRecordState);

        // The generic query takes a list of ids and returns a page. Filtering by this single id
        // must yield exactly this order with its amounts.
        var page = await _host.InScope(sp => sp.GetRequiredService<IMediator>().Send(new GetCommonOrder<SalesOrder>([added.Id.ToString()])));
        var found = Assert.Single(page.Items);
        Assert.Equal(25m, found.AmountDetails.TotalAmount);
    }

    [Fact]
    public async Task State_and_finance_events_become_integration_events_with_the_order_amounts_and_lines()
    {
        var order = await Add();
        await Move(order.Id, "Confirmed");
        await Move(order.Id, "Under Approving");
        await _host.InScope(async sp =>
        {
            // The domain event is built from the order as stored, still Under Approving. The
            // Approve movement passed here does not change the state the event reports.
            var result = await sp.GetRequiredService<ICommonOrder>().GetByIdOrder<SalesOrder>(Guid.Parse(order.Id));
            var items = sp.GetRequiredService<IMapper>().Map<List<OrderOperationItemIntegrationDto>>(await sp.GetRequiredService<ICommonOrder>().GetOrderItems<SalesOrderLine>(result.Id));
            var dispatcher = sp.GetRequiredService<BuildingBlocks.Core.IEventDispatcher>();
            await dispatcher.SendAsync(ChangeStateCommonOrderDomainEvent.GetDomainEvent(result, BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums.EnumOrderModule.Sales,
                EnumOrderSourceModel.SO, EnumOrderMovementType.Approve, EnumOperationType.StateChanged, items: items));
            // An empty finance domain event is enough to trigger a finance integration event.
            await dispatcher.SendAsync(new OrderToProcessFinanceDomainEvent());
            return 0;
        });

        // The dispatched change-state event reaches the bus as an integration event with the
        // order's state, total, currency and line ids.
        var changed = Assert.Single(Published<CommonOrderChangeStateIntegrationEvent>(e => e.operationRecordId == order.Id));
        Assert.Equal(EnumOperationState.UnderApproving, changed.operationRecordState);
        Assert.Equal(25m, changed.TotalAmount);
        Assert.Equal("USD", changed.CurrencyId);
        Assert.Equal(order.Items.Select(i => Guid.Parse(i.Id)).Order(), changed.items.Select(i => i.OrderItemId).Order());
        // The filter excludes instances of the domain event type itself, so only a separate
        // integration event counts.
        Assert.NotEmpty(Published<CreateOrderToProcessFinanceIntegrationEvent>(e => e is not OrderToProcessFinanceDomainEvent));
    }

    [Fact]
    public async Task Change_state_hands_back_only_the_stock_event_of_its_own_release()
    {
        var released = await Add();
        var confirmed = await Add();
        foreach (var state in new[] { "Confirmed", "Under Approving", "Approved" }) await Move(released.Id, state);

        // Both calls reuse one handler within one scope. The later Confirmed move must return no
        // stock event, so nothing is carried over from the earlier release.
        var (stock, later) = await _host.InScope(async sp =>
        {
            var orders = sp.GetRequiredService<ICommonOrderGrpcServerHandling<SalesOrder, SalesOrderLine>>();
            orders.OrderModule = BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums.EnumOrderModule.Sales;
            orders.OrderMovementType = EnumOrderMovementTypes.SO;
            var first = (await orders.ChangeState(new CommonChangeOrderStateRequest { Id = released.Id, StateId = "Released" })).Item3;
            return (first, (await orders.ChangeState(new CommonChangeOrderStateRequest { Id = confirmed.Id, StateId = "Confirmed" })).Item3);
        });

        Assert.Equal(released.Id, ((CreateOrderToProcessStockDomainEvent)stock).SourceOrderId);
        Assert.Null(later);
    }

    [Fact]
    public async Task Stock_event_names_the_supplier_of_a_purchase_and_the_customer_of_a_sale()
    {
        var order = await Add();
        // The stock event builder has overloads for both the order result and the tracked entity.
        // Each overload is called with a PO/Inventory pair and an SO/Sales pair.
        var parties = await _host.InScope(async sp =>
        {
            var mapper = sp.GetRequiredService<IMapper>();
            var entity = await sp.GetRequiredService<CustomSharedDbContext>().GetEntityByIdAsync<SalesOrder>(Guid.Parse(order.Id));
            var result = await sp.GetRequiredService<ICommonOrder>().GetByIdOrder<SalesOrder>(entity.Id);
            var (helper, inventory, sales) = (new CommonOrderHelper(), BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums.EnumOrderModule.Inventory,
                BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums.EnumOrderModule.Sales);
            return new[]
            {
                helper.getProcessStockDomainEvent(result, [], EnumOrderMovementTypes.PO, inventory, mapper).PartyType,
                helper.getProcessStockDomainEvent(result, [], EnumOrderMovementTypes.SO, sales, mapper).PartyType,
                helper.getProcessStockDomainEvent(entity, new List<SalesOrderLine>(), EnumOrderMovementTypes.PO, inventory, mapper).PartyType,
                helper.getProcessStockDomainEvent(entity, new List<SalesOrderLine>(), EnumOrderMovementTypes.SO, sales, mapper).PartyType,
            };
        });

        // Purchases name the supplier and sales name the customer, whichever overload built the
        // event.
        Assert.Equal([EnumOrderPartyType.Supplier, EnumOrderPartyType.Customer, EnumOrderPartyType.Supplier, EnumOrderPartyType.Customer], parties);
    }

    [Fact]
    public async Task Events_built_from_a_closed_order_entity_carry_the_closed_state()
    {
        var order = await Add();
        var states = await _host.InScope(async sp =>
        {
            var entity = await sp.GetRequiredService<CustomSharedDbContext>().GetEntityByIdAsync<SalesOrder>(Guid.Parse(order.Id));
            // IsClosed is only set in memory and never saved; the order's StateId stays Draft.
            // Both event factories still report Closed, so the flag outranks the stored state.
            entity.IsClosed = true;
            var module = BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums.EnumOrderModule.Sales;
            return (CommonOrderOperationDomainEvent.GetDomainEvent(entity, module, EnumOrderSourceModel.SO, EnumOrderMovementType.Approve, EnumOperationType.StateChanged).operationRecordState,
                ChangeStateCommonOrderDomainEvent.GetDomainEvent(entity, module, EnumOrderSourceModel.SO, EnumOrderMovementType.Approve, EnumOperationType.StateChanged).operationRecordState);
        });

        Assert.Equal((EnumOperationState.Closed, EnumOperationState.Closed), states);
    }
}
