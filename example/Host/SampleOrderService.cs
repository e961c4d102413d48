// The host's own order service: each call goes to the library's ICommonOrderGrpcServerHandling for the sample order,
// a state change to the library's change-state command, which also sends for approval and hands on the stock event.
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.CommonOrder;
using CustomSharedLib.CommonOrder.Features.ChangingStateCommonOrder.V1;
using CustomSharedLib.Enums;
using Grpc.Core;
using MediatR;

namespace Host;

/// <summary>
/// Every method except ChangeState hands its request and call context, unchanged, to the one
/// injected handler and returns that handler's task as is. Results and errors therefore come from
/// that handler.
/// </summary>
public class SampleOrderService : Host.Grpc.SampleOrderGrpc.SampleOrderGrpcBase
{
    /// <summary>
    /// The one handler behind every forwarded call. It is generic only in the entity types, so the
    /// module and movement type it works with are set in the constructor.
    /// </summary>
    private readonly ICommonOrderGrpcServerHandling<SalesOrder, SalesOrderLine> _orders;

    /// <summary>
    /// Used only by ChangeState.
    /// </summary>
    private readonly IMediator _mediator;

    public SampleOrderService(ICommonOrderGrpcServerHandling<SalesOrder, SalesOrderLine> orders, IMediator mediator)
    {
        _orders = orders;
        _mediator = mediator;
        // Both values are set here, before any call can be forwarded. Every call through this
        // service therefore sees module Sales and movement type SO, the same SO that ChangeState
        // passes to its command.
        _orders.OrderModule = EnumOrderModule.Sales;
        _orders.OrderMovementType = EnumOrderMovementTypes.SO;
    }

    /// <summary>
    /// Add and Update take the same request message; only the handler method that is called tells
    /// them apart.
    /// </summary>
    public override Task<CommonOrderResDtoMessage> Add(CommonEditOrderRequest request, ServerCallContext context) => _orders.Add(request, context);
    public override Task<CommonOrderResDtoMessage> Update(CommonEditOrderRequest request, ServerCallContext context) => _orders.Update(request, context);
    /// <summary>
    /// Delete, GetById, LookupGetById and Print all share the by-id request message.
    /// </summary>
    public override Task<CommonOrderResDtoMessage> Delete(CommonActionByIdReqDto request, ServerCallContext context) => _orders.Delete(request, context);
    public override Task<CommonOrderResDtoMessage> GetById(CommonActionByIdReqDto request, ServerCallContext context) => _orders.GetById(request, context);
    /// <summary>
    /// Each Lookup method takes the same request as its full counterpart but asks for lookup
    /// messages instead of order messages.
    /// </summary>
    public override Task<CommonLookupResDtoMessage> LookupGetById(CommonActionByIdReqDto request, ServerCallContext context) => _orders.LookupGetById(request, context);
    public override Task<CommonOrderListResDtoMessage> GetAll(CommonGetAllReqDto request, ServerCallContext context) => _orders.GetAll(request, context);
    public override Task<CommonLookupListResDtoMessage> LookupGetAll(CommonGetAllReqDto request, ServerCallContext context) => _orders.LookupGetAll(request, context);
    public override Task<CommonOrderListResDtoMessage> GetAllByIds(CommonActionByIdsReqDto request, ServerCallContext context) => _orders.GetAllByIds(request, context);
    public override Task<CommonLookupListResDtoMessage> LookupGetAllByIds(CommonActionByIdsReqDto request, ServerCallContext context) => _orders.LookupGetAllByIds(request, context);
    /// <summary>
    /// GetPage and GetPageKanban take the same page request and differ only in the result message
    /// they ask for.
    /// </summary>
    public override Task<CommonOrderPageResDtoMessage> GetPage(CommonGetPageReqDto request, ServerCallContext context) => _orders.GetPage(request, context);
    public override Task<CommonLookupPageResDtoMessage> LookupGetPage(CommonGetPageReqDto request, ServerCallContext context) => _orders.LookupGetPage(request, context);
    public override Task<CommonOrderKanbanPageResDtoMessage> GetPageKanban(CommonGetPageReqDto request, ServerCallContext context) => _orders.GetPageKanban(request, context);
    // The sample has no customer table: a customer's code is its id.
    public override Task<CommonOrderResDtoMessage> ChangeState(CommonChangeOrderStateRequest request, ServerCallContext context)
        => _mediator.Send(new ChangStateCommonOrder<SalesOrder, SalesOrderLine>(EnumOrderMovementTypes.SO, request, null, (partyId, _) => Task.FromResult(partyId)));
    public override Task<CommonOrderResDtoMessage> Print(CommonActionByIdReqDto request, ServerCallContext context) => _orders.Print(request, context);
    /// <summary>
    /// Record logs are read with their own request message and come back as a page message.
    /// </summary>
    public override Task<DocumentRecordLogPageResDtoMessage> GetDocumentRecordLogs(GetDocumentRecordLogRequest request, ServerCallContext context) => _orders.GetDocumentRecordLogs(request, context);
}
