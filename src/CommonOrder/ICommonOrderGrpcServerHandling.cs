/*
 * Server-side gRPC handling for one order header and line type pair. It covers add, update, state
 * change, reads in full and lookup shapes, paging, kanban, document logs, delete and print.
 * OrderModule and OrderMovementType are settable properties that tag which module and movement
 * type an instance serves.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.Enums;
using CustomSharedLib.OrdersHasApproval;
using Grpc.Core;


namespace CustomSharedLib.CommonOrder;

public interface ICommonOrderGrpcServerHandling<TOrder, TItem>
    where TOrder : OrderWithAmountHeaderBase where TItem : OrderLineWithAmountBase
{
    EnumOrderModule OrderModule { get; set; }
    EnumOrderMovementTypes OrderMovementType { get; set; }
    /// <summary>
    /// saveChanges defaults to true; SaveChangesAsync is also on the interface for callers that
    /// pass false.
    /// </summary>
    Task<CommonOrderResDtoMessage> Add(CommonEditOrderRequest r, ServerCallContext context, bool saveChanges = true);
    Task<CommonOrderResDtoMessage> Update(CommonEditOrderRequest r, ServerCallContext context, bool saveChanges = true);
    /// <summary>
    /// Returns the response together with a bool and an object. The server call context may be
    /// null, and escapeSendingToApprovalMatrix defaults to false.
    /// </summary>
    Task<(CommonOrderResDtoMessage, bool, object)> ChangeState(CommonChangeOrderStateRequest r,
        ServerCallContext context = null, bool saveChanges = true,
        bool escapeSendingToApprovalMatrix = false, Dictionary<string, string> eventExtraFields = null);
    Task<CommonOrderResDtoMessage> GetById(CommonActionByIdReqDto r, ServerCallContext context);
    Task<CommonLookupResDtoMessage> LookupGetById(CommonActionByIdReqDto r, ServerCallContext context);
    Task<CommonOrderListResDtoMessage> GetAll(CommonGetAllReqDto r, ServerCallContext context);
    Task<CommonLookupListResDtoMessage> LookupGetAll(CommonGetAllReqDto r, ServerCallContext context);
    Task<CommonOrderListResDtoMessage> GetAllByIds(CommonActionByIdsReqDto r, ServerCallContext context);
    Task<CommonLookupListResDtoMessage> LookupGetAllByIds(CommonActionByIdsReqDto r, ServerCallContext context);
    /// <summary>
    /// GetPage accepts an optional id list, which LookupGetPage does not.
    /// </summary>
    Task<CommonOrderPageResDtoMessage> GetPage(CommonGetPageReqDto r, ServerCallContext context, List<string>? Ids = null);
    Task<CommonLookupPageResDtoMessage> LookupGetPage(CommonGetPageReqDto r, ServerCallContext context);
    Task<CommonOrderKanbanPageResDtoMessage> GetPageKanban(CommonGetPageReqDto r, ServerCallContext context);
    Task<DocumentRecordLogPageResDtoMessage> GetDocumentRecordLogs(GetDocumentRecordLogRequest r, ServerCallContext context);
    Task<CommonOrderResDtoMessage> Delete(CommonActionByIdReqDto r, ServerCallContext context);
    Task SaveChangesAsync();
    Task<CommonOrderResDtoMessage> Print(CommonActionByIdReqDto r, ServerCallContext context);
}
