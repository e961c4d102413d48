/*
 * Serves gRPC order operations for any order type TOrder with lines TItem. It turns protobuf
 * requests into the shared save, state-change, lookup and paging DTOs, hands them to ICommonOrder,
 * and maps the results back into protobuf responses. Add, Update and ChangeState save through
 * ICommonOrder and refill the response lines when the mapped header has none. They then build an
 * operation domain event from the deduplicated lines and dispatch it before the optional save. The
 * read methods share getQry, which turns the History, FromDate and ToDate filters into one
 * predicate for the query helper. OrderMovementType and OrderModule are instance state that must
 * be set before any call.
 */
using System.Collections.Concurrent;
using System.Data;
using Ardalis.GuardClauses;
using BuildingBlocks.Core;
using BuildingBlocks.Exceptions;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.ApprovalMatrixIntegration;
using CustomSharedLib.Configurations;
using CustomSharedLib.DomainEvents;
using CustomSharedLib.Enums;
using CustomSharedLib.Extensions;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Dtos;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Grpc.Core;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using NPOI.SS.Formula.Functions;
using Newtonsoft.Json;
using System.Linq.Expressions;
using CustomSharedLib.Helpers;
using CustomSharedLib.DocumentLogInfo.Contract;
using System.Reflection;
using BuildingBlocks;

namespace CustomSharedLib.CommonOrder;
/// <summary>
/// Generic over the order header and line types; the constraints let the predicate in getQry read
/// OrderDate, IsClosed and IsCancelled, and let the reads sort lines by LineNo.
/// </summary>
public class CommonOrderGrpcServerBase<TOrder, TItem>(
    ILogger<CommonOrderGrpcServerBase<TOrder, TItem>> logger,
    IMediator mediator,
    IMapper mapper,
    ICommonOrder commonOrder,
    IEventDispatcher eventDispatcher,
    IApprovalMatrixHelper approvalMatrixHelper,
    ICustomCommonQueryHelper queryHelper,
    IDocumentLogQueries documentLogQueries
)
    : ICommonOrderGrpcServerHandling<TOrder, TItem>
    where TOrder : OrderWithAmountHeaderBase
    where TItem : OrderLineWithAmountBase
{

    private readonly ILogger<CommonOrderGrpcServerBase<TOrder, TItem>> _logger = logger;
    private readonly IMediator _mediator = mediator;
    private readonly IMapper _mapper = mapper;
    /// <summary>
    /// Persistence entry point for saving, deleting, reading, changing state and saving changes;
    /// every write method in this class goes through it.
    /// </summary>
    private readonly ICommonOrder _commonOrdr = commonOrder;
    private readonly IEventDispatcher _dispatcher = eventDispatcher;
    /// <summary>
    /// Held but not read by any method shown in this class.
    /// </summary>
    private readonly IApprovalMatrixHelper _approvalMatrixHelper = approvalMatrixHelper;
    /// <summary>
    /// Runs the paged, filtered header queries built by getQry.
    /// </summary>
    private readonly ICustomCommonQueryHelper _queryHelper = queryHelper;
    private readonly IDocumentLogQueries _documentLogQueries = documentLogQueries;

    /// <summary>
    /// Chooses the SO/SQ field defaults in Add, the source model in
    /// sendCommonOrderOperationDomainEvent and the movement type passed to the save and stock event
    /// builders; if never set it keeps the enum's default value.
    /// </summary>
    public EnumOrderMovementTypes OrderMovementType { get; set; }
    /// <summary>
    /// Passed into both event builders; like OrderMovementType it must be set before the write
    /// methods run.
    /// </summary>
    public EnumOrderModule OrderModule { get; set; }

    /// <summary>
    /// Instance state shared between sendProcessStockDomainEvent and the return statement of
    /// ChangeState. ChangeState clears it after its own state change, so one call cannot return the
    /// event built by an earlier one.
    /// </summary>
    private CreateOrderToProcessStockDomainEvent _event { get; set; }

    public async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage> Add(App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonEditOrderRequest r, ServerCallContext context, bool saveChanges = true)
    {
        var res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };

        // Copies the protobuf map into a plain dictionary; a null or empty map leaves it empty.
        Dictionary<string, string> specDic = [];
        if (r.SpecificFields != null && r.SpecificFields.Values.Count > 0)
        {
            foreach (var item in r.SpecificFields)
            {
                specDic[item.Key] = item.Value;
            }
        }

        // Sales orders and quotations always reach the save with CustomerPo and CustomerNo keys. A
        // missing key is added as an empty string, and a value the caller sent is kept.
        if (OrderMovementType == EnumOrderMovementTypes.SO || OrderMovementType == EnumOrderMovementTypes.SQ)
        {
            if (!specDic.ContainsKey("CustomerPo"))
            {
                specDic.Add("CustomerPo", "");
            }
            if (!specDic.ContainsKey("CustomerNo"))
            {
                specDic.Add("CustomerNo", "");
            }
        }

        var items = new List<CustomSharedEditOrderItemWithAmountDto>();
        // Each request line is split into its common part and its amount part, mapped separately.
        foreach (var item in r.Items)
        {
            var itemWithAmountReq = new CustomSharedEditOrderItemWithAmountDto();
            itemWithAmountReq.CommonReq = _mapper.Map<CustomSharedEditOrderItemDto>(item.CommonReq);
            itemWithAmountReq.AmountDetials = _mapper.Map<CustomSharedEditOrderItemAmountDto>(item.AmountDetails);

            items.Add(itemWithAmountReq);
        }
        var commonReq = _mapper.Map<CustomSharedEditOrderDtoV2>(r.CommonReq);
        // Only Add flags the header as confirmed from its state id; a null CommonReq makes the
        // left side null before Equals2 runs.
        if ((r.CommonReq?.StateId).Equals2(CustomTransactionStatus.Confirmed.ToString()))
            commonReq.IsConfirmed = true;
        var amountReq = _mapper.Map<CustomSharedOrderAmountDto>(r.AmountDetails);
        var returnReq = _mapper.Map<CustomSharedOrderReturnDto>(r.ReturnDetails);
        var recursionReq = _mapper.Map<CustomSharedOrderRecurrsionDto>(r.RecursionDetails);
        var req = new saveCommonOrderDto()
        {
            CommonReq = commonReq,
            RecursionDetails = recursionReq,
            AmountDetails = amountReq,
            ReturnDetails = returnReq,
            isAdd = true,
            orderType = OrderMovementType,
            SpecificFields = specDic,
            Items = items,
        };
        // isAdd true makes this a create; the result carries the saved header and, possibly, its
        // lines.
        var result = await _commonOrdr.saveOrder<TOrder, TItem>(req);

        res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderHeaderResponse>(result);

        // The header mapping may leave Items empty, so the lines are mapped from result.Items
        // sorted by LineNo. A null Items list adds nothing.
        if (!res.Data.Items.Any())
        {
            res.Data.Items.AddRange(
              _mapper.Map<IEnumerable<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderLineResponse>>(
                (result.Items ?? [])
                .OrderBy(f => f.LineNo)
                .ToList()
              )
            );
        }

        // Generated protobuf messages compare by field values, so Distinct drops lines whose every
        // field is equal before they are mapped to event items.
        var operationItems = res.Data.Items.Distinct().Select(f => _mapper.Map<OrderOperationItemIntegrationDto>(f)).ToList();

        // Sent with operation type Non; sendCommonOrderOperationDomainEvent drops the event if the
        // built event still reads Non with record state None.
        await sendCommonOrderOperationDomainEvent(result, EnumOrderMovementType.ProcessStock, EnumOperationType.Non, items: operationItems);
        // With saveChanges false the caller must call SaveChangesAsync later; the event above is
        // dispatched before any save.
        if (saveChanges)
        {
            await _commonOrdr.SaveChangesAsync();
        }
        return res;
    }

    /// <summary>
    /// Dispatches nothing: it builds the stock-processing event and stores it in _event for
    /// ChangeState to return. A null from the helper becomes an empty event, so _event is non-null
    /// after this call.
    /// </summary>
    private void sendProcessStockDomainEvent(CommonOrderResult<TOrder> entity, List<CustomSharedOrderLineWithAmountResult> items)
    {

        var helper = new CommonOrderHelper();

        _event = helper.getProcessStockDomainEvent<TOrder>(entity, items, OrderMovementType, OrderModule, _mapper) ?? new CreateOrderToProcessStockDomainEvent();

    }

    private async Task sendCommonOrderOperationDomainEvent(CommonOrderResult<TOrder> entity, EnumOrderMovementType movementType, EnumOperationType operationType, Dictionary<string, string>? extraFields = null, List<Guid>? subCorrelationalIds = null, List<OrderOperationItemIntegrationDto>? items = null)
    {
        // Maps the movement type to the matching source model, for example SO to SO and GR to GR;
        // a movement type with no case keeps the PR default.
        EnumOrderSourceModel sourceModelType = EnumOrderSourceModel.PR;
        switch (OrderMovementType)
        {
            case EnumOrderMovementTypes.PR:
                sourceModelType = EnumOrderSourceModel.PR;
                break;
            case EnumOrderMovementTypes.PO:
                sourceModelType = EnumOrderSourceModel.PO;
                break;
            case EnumOrderMovementTypes.PI:
                sourceModelType = EnumOrderSourceModel.PI;
                break;
            case EnumOrderMovementTypes.ReturnPO:
                sourceModelType = EnumOrderSourceModel.ReturnPO;
                break;
            case EnumOrderMovementTypes.SO:
                sourceModelType = EnumOrderSourceModel.SO;
                break;
            case EnumOrderMovementTypes.SQ:
                sourceModelType = EnumOrderSourceModel.SQ;
                break;
            case EnumOrderMovementTypes.ReturnSO:
                sourceModelType = EnumOrderSourceModel.ReturnSO;
                break;
            case EnumOrderMovementTypes.GD:
                sourceModelType = EnumOrderSourceModel.GD;
                break;
            case EnumOrderMovementTypes.GR:
                sourceModelType = EnumOrderSourceModel.GR;
                break;
        }
        var domainEvent = CommonOrderOperationDomainEvent.GetDomainEvent<TOrder>(entity, OrderModule, sourceModelType, movementType, operationType, extraFields, subCorrelationalIds, items);
        // Nothing is sent for an event with no operation type and no record state.
        if (domainEvent.operationType == EnumOperationType.Non && domainEvent.operationRecordState == EnumOperationState.None) return;

        await _dispatcher.SendAsync(domainEvent);
        return;
    }

    public async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage> Update(App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonEditOrderRequest r, ServerCallContext context, bool saveChanges = true)
    {
        var res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };
        // The id is checked before any mapping, so a malformed id fails with 400 and nothing is
        // saved.
        if (!Guid.TryParse(r.Id, out Guid Id))
            throw new ValidationException($"Id is invalid format ", StatusCodes.Status400BadRequest);
        Dictionary<string, string> specDic = [];
        if (r.SpecificFields != null && r.SpecificFields.Values.Count > 0)
        {
            foreach (var item in r.SpecificFields)
            {
                specDic[item.Key] = item.Value;
            }
        }
        var items = new List<CustomSharedEditOrderItemWithAmountDto>();
        foreach (var item in r.Items)
        {
            var itemWithAmountReq = new CustomSharedEditOrderItemWithAmountDto();
            itemWithAmountReq.CommonReq = _mapper.Map<CustomSharedEditOrderItemDto>(item.CommonReq);
            itemWithAmountReq.AmountDetials = _mapper.Map<CustomSharedEditOrderItemAmountDto>(item.AmountDetails);

            items.Add(itemWithAmountReq);
        }
        // An empty fallback so a null DeletedItemIds still yields an empty list of deleted ids.
        var DeletedItemIds = new RepeatedField<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DeleteOrderItemRequest>();
        // A null header is replaced by an empty one so commonReq is never null and its Id can be
        // set below. Unlike Add, no confirmed flag and no customer field defaults are applied
        // here.
        var commonReq = _mapper.Map<CustomSharedEditOrderDtoV2>(r.CommonReq ?? new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.EditOrderHeaderRequest());
        var amountReq = _mapper.Map<CustomSharedOrderAmountDto>(r.AmountDetails);
        var returnReq = _mapper.Map<CustomSharedOrderReturnDto>(r.ReturnDetails);
        var recursionReq = _mapper.Map<CustomSharedOrderRecurrsionDto>(r.RecursionDetails);
        var deletedItem = _mapper.Map<List<Guid>>((r.DeletedItemIds ?? DeletedItemIds).Select(f => f.Id).ToList());

        // The id from the request path wins over any id inside the header.
        commonReq.Id = Id;
        var req = new saveCommonOrderDto()
        {
            CommonReq = commonReq,
            RecursionDetails = recursionReq,
            AmountDetails = amountReq,
            ReturnDetails = returnReq,
            isAdd = false,
            orderType = OrderMovementType,
            SpecificFields = specDic,
            Items = items,
            DeletedItemIds = deletedItem
        };
        var result = await _commonOrdr.saveOrder<TOrder, TItem>(req);
        res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderHeaderResponse>(result);
        if (!res.Data.Items.Any()) res.Data.Items.AddRange(
                _mapper.Map<IEnumerable<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderLineResponse>>(
                    (result.Items ?? [])
                    .OrderBy(f => f.LineNo)
                    .ToList()
                )
          );

        // Here Distinct runs after mapping, on the integration DTOs, so duplicates are judged by
        // that DTO's equality; Add deduplicates the protobuf lines first.
        var operationItems = _mapper.Map<IEnumerable<OrderOperationItemIntegrationDto>>(res.Data.Items).Distinct().ToList();
        // Marked Edited, so this event is built as an edit of the saved order.
        await sendCommonOrderOperationDomainEvent(result, EnumOrderMovementType.ProcessStock, EnumOperationType.Edited, items: operationItems);

        if (saveChanges) await _commonOrdr.SaveChangesAsync();
        return res;
    }

    public async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage> Delete(App.Grpc.Protobuf.Common.v1.DTO.CommonActionByIdReqDto r, ServerCallContext context)
    {
        var res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };
        if (!Guid.TryParse(r.Id, out Guid Id))
            throw new ValidationException($"Id is invalid format {r.Id}", StatusCodes.Status400BadRequest);

        // Delete always saves at once and sends no domain event.
        await _commonOrdr.deleteRecord<TOrder>(Id);

        await _commonOrdr.SaveChangesAsync();
        return res;
    }

    public async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage> GetById(App.Grpc.Protobuf.Common.v1.DTO.CommonActionByIdReqDto r, ServerCallContext context)
    {
        var res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };
        bool GetHistory = false;
        // History comes from the request context. A missing key means false, "true" or "false"
        // parse, and any other text gives 400. History is checked before the id here.
        if (r.Context.TryGetValue("History", out string? historyReq_s) && !bool.TryParse(historyReq_s, out GetHistory))
            throw new ValidationException($"History ({historyReq_s}) is invalid format", StatusCodes.Status400BadRequest);
        if (!Guid.TryParse(r.Id, out Guid Id))
            throw new ValidationException($"Id is invalid format {r.Id}", StatusCodes.Status400BadRequest);
        var result = await _commonOrdr.GetByIdOrder<TOrder>(Id, GetHistory);

        // Null parts are replaced with empty objects before mapping the header.
        result.SpecificFields ??= [];
        result.CustomFields ??= [];
        result.Items ??= [];
        result.AmountDetails ??= new();
        result.RecursionDetails ??= new();
        result.ReturnDetails ??= new();
        result.StateRes ??= new();
        res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderHeaderResponse>(result);
        // Lines come from the loaded result only when the mapping produced none and the result has
        // some. Otherwise the lines are read again with GetOrderItems; a non-null result replaces
        // whatever the mapping produced, sorted by LineNo.
        if (!res.Data.Items.Any() && result.Items.Count > 0)
        {
            result.Items = result.Items.OrderBy(f => f.LineNo).ToList();
            res.Data.Items.AddRange(_mapper.Map<IEnumerable<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderLineResponse>>(result.Items ?? []));
        }
        else
        {
            var items = await _commonOrdr.GetOrderItems<TItem>(Id);
            if (items != null)
            {
                res.Data.Items.Clear();
                res.Data.Items.AddRange(
                _mapper.Map<IEnumerable<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderLineResponse>>(items.OrderBy(f => f.LineNo).ToList()));
            }
        }

        return res;
    }

    public async Task<App.Grpc.Protobuf.Common.v1.DTO.CommonLookupResDtoMessage> LookupGetById(App.Grpc.Protobuf.Common.v1.DTO.CommonActionByIdReqDto r, ServerCallContext context)
    {
        var res = new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };

        // Unlike GetById, errors here are caught and returned in the response with a status code
        // instead of being thrown to the caller.
        try
        {
            // The id is checked before History in this method, the opposite order from GetById.
            if (!Guid.TryParse(r.Id, out Guid Id))
                throw new ValidationException($"Id is invalid format {r.Id}", StatusCodes.Status400BadRequest);
            bool GetHistory = false;
            if (r.Context.TryGetValue("History", out string? historyReq_s) && !bool.TryParse(historyReq_s, out GetHistory))
                throw new ValidationException($"History ({historyReq_s}) is invalid format", StatusCodes.Status400BadRequest);


            var result = await _commonOrdr.GetByIdOrder<TOrder>(Id, GetHistory);
            // A lookup carries only the id and the order's full number.
            res.Data = new()
            {
                Id = result.Id.ToString(),
                Text = result.FullNo.ToString()
            };
        }
        catch (System.Exception ex)
        {
            // Turns the exception into status, title and error details, and logs it with the
            // CorrelationId and TenantId request headers.
            var details = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
            context.RequestHeaders.GetValue("CorrelationId"),
            nameof(CommonOrderGrpcServerBase<TOrder, TItem>),
            nameof(LookupGetById),
            context.RequestHeaders.GetValue("TenantId")?.ToString(),
            details,
            ex.StackTrace);

            if (details != null)
            {
                res.Status = details.StatusCode;
                res.Title = details.Title;
                if (details.Errors != null)
                {
                    // Round-trips the errors through JSON to get a dictionary of string arrays,
                    // then joins each array. For example, an Id entry with two messages becomes
                    // one Id entry holding both, separated by ", ".
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(details.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else
                {
                    res.Errors.Add(details.Title, details.Detail);
                }
            }
            else
            {
                // An exception without details becomes a 500 with its message under the key ex.
                res.Status = StatusCodes.Status500InternalServerError;
                res.Errors.Add("ex", ex.Message);
            }

        }

        return res;

    }
    public async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderListResDtoMessage> GetAll(App.Grpc.Protobuf.Common.v1.DTO.CommonGetAllReqDto r, ServerCallContext context)
    {
        var res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderListResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };
        res.Data = new();
        // Same query as GetPage without page info in the response; a null result leaves the list
        // empty.
        var result = await getQry(r.GetCommonPageReq());

        if (result != null)
        {
            res.Data.Items.AddRange(_mapper.Map<IEnumerable<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderHeaderResponse>>(result.Items));
        }
        return res;
    }

    public async Task<App.Grpc.Protobuf.Common.v1.DTO.CommonLookupListResDtoMessage> LookupGetAll(App.Grpc.Protobuf.Common.v1.DTO.CommonGetAllReqDto r, ServerCallContext context)
    {
        var res = new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupListResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };


        // isLookup true asks the query helper for lookup results.
        var result = await getQry(r.GetCommonPageReq(), true);

        res.Data = new()
        {

        };
        if (result != null)
        {
            result.Items.ForEach(item =>
            {
                var lookupRes = new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupResDto()
                {
                    Id = item.Id.ToString(),
                    Text = item.FullNo + " - " + item.SchedualDate?.ToString("yyyy-MM-dd")
                };
                res.Data.Items.Add(lookupRes);
            });
        }
        return res;
    }


    public async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderListResDtoMessage> GetAllByIds(App.Grpc.Protobuf.Common.v1.DTO.CommonActionByIdsReqDto r, ServerCallContext context)
    {
        var res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderListResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };
        res.Data = new();
        // Restricts the query to the given ids; isLookup false returns full headers.
        var result = await getQry(r.GetCommonPageReq(), false, [.. r.Ids]);

        if (result != null)
        {
            res.Data.Items.AddRange(_mapper.Map<IEnumerable<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderHeaderResponse>>(result.Items));
        }
        return res;
    }

    public async Task<App.Grpc.Protobuf.Common.v1.DTO.CommonLookupListResDtoMessage> LookupGetAllByIds(App.Grpc.Protobuf.Common.v1.DTO.CommonActionByIdsReqDto r, ServerCallContext context)
    {
        var res = new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupListResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };

        // Lookup form of GetAllByIds, with text built the same way as in LookupGetAll.
        var result = await getQry(r.GetCommonPageReq(), true, [.. r.Ids]);

        res.Data = new()
        {

        };
        if (result != null)
        {
            result.Items.ForEach(item =>
            {
                var lookupRes = new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupResDto()
                {
                    Id = item.Id.ToString(),
                    Text = item.FullNo + " - " + item.SchedualDate?.ToString("yyyy-MM-dd")
                };
                res.Data.Items.Add(lookupRes);
            });
        }
        return res;
    }

    public async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderPageResDtoMessage> GetPage(App.Grpc.Protobuf.Common.v1.DTO.CommonGetPageReqDto r, ServerCallContext context, List<string>? Ids = null)
    {
        var res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderPageResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };
        res.Data = new();

        // Ids come only from a caller that passes them in, not from the request message.
        var result = await getQry(r, false, Ids);

        if (result != null)
        {
            res.Data.PageInfo = _mapper.Map<App.Grpc.Protobuf.Common.v1.DTO.CommonPageInfoResDto>(result.PageInfo);
            res.Data.Items.AddRange(_mapper.Map<IEnumerable<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderHeaderResponse>>(result.Items));
        }
        return res;
    }

    public async Task<App.Grpc.Protobuf.Common.v1.DTO.CommonLookupPageResDtoMessage> LookupGetPage(App.Grpc.Protobuf.Common.v1.DTO.CommonGetPageReqDto r, ServerCallContext context)
    {
        var res = new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupPageResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };

        // Unlike LookupGetAll, isLookup stays false here, and the text below holds only the full
        // number, with no date.
        var result = await getQry(r);
        res.Data = new()
        {
            PageInfo = result.PageInfo,
        };
        result?.Items.ForEach(item =>
        {
            var lookupRes = new App.Grpc.Protobuf.Common.v1.DTO.CommonLookupResDto()
            {
                Id = item.Id.ToString(),
                Text = item.FullNo.ToString()
            };
            res.Data.Items.Add(lookupRes);
        });
        return res;
    }

    public async Task<(App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage, bool, object)> ChangeState(App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonChangeOrderStateRequest r, ServerCallContext context = null, bool saveChanges = true, bool escapeSendingToApprovalMatrix = false, Dictionary<string, string> eventExtraFields = null)
    {
        var res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };
        if (!Guid.TryParse(r.Id, out Guid Id))
            throw new ValidationException($"Id is invalid format ", StatusCodes.Status400BadRequest);

        // Item1 is the order after the change; Item2 gates the events below and is returned as the
        // second tuple value.
        var result = await _commonOrdr.ChangeState<TOrder>(Id, r.StateId, r.OtherText);
        _event = null;
        res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderHeaderResponse>(result.Item1);
        // Lines from the result are used unsorted. Otherwise they are read again with
        // GetOrderItems and replace the mapped ones.
        if (!res.Data.Items.Any() && (result.Item1.Items ?? []).Count > 0)
        {
            res.Data.Items.AddRange(
            _mapper.Map<IEnumerable<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderLineResponse>>(
                result.Item1.Items ?? []
                ));
        }
        else
        {
            var items = await _commonOrdr.GetOrderItems<TItem>(Id);
            res.Data.Items.Clear();
            res.Data.Items.AddRange(_mapper.Map<IEnumerable<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderLineResponse>>(items));
        }

        if (result.Item1 != null && result.Item2)
        {
            // The state id is trimmed and compared without case, so " released " also builds the
            // stock event.
            if (r.StateId.Trim().Equals(CustomTransactionStatus.Released.ToString(), StringComparison.InvariantCultureIgnoreCase))
            {
                sendProcessStockDomainEvent(result.Item1, _mapper.Map<List<CustomSharedOrderLineWithAmountResult>>(res.Data.Items).Distinct().ToList());
            }
            // Duplicates are removed by OrderItemId: two lines with the same OrderItemId send one
            // event item.
            var operationItems = _mapper.Map<IEnumerable<OrderOperationItemIntegrationDto>>(res.Data.Items).DistinctBy(f => f.OrderItemId).ToList();
            // Sent as StateChanged, with the caller's extra fields passed into the event.
            await sendCommonOrderOperationDomainEvent(result.Item1, EnumOrderMovementType.ProcessStock, EnumOperationType.StateChanged, extraFields: eventExtraFields, items: operationItems);
        }
        if (saveChanges) await _commonOrdr.SaveChangesAsync();
        // The third value is the stock-processing event built by sendProcessStockDomainEvent. It
        // is set only when the state was changed to Released; on any other call it is null.
        return (res, result.Item2, _event);
    }


    public async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderKanbanPageResDtoMessage> GetPageKanban(App.Grpc.Protobuf.Common.v1.DTO.CommonGetPageReqDto r, ServerCallContext context)
    {
        var res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderKanbanPageResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };


        try
        {
            bool GetHistory = false;
            // Parses the same History, FromDate and ToDate filters as getQry. A missing date
            // leaves MinValue or MaxValue, and text that does not parse gives 400, which the catch
            // block below returns in the response.
            if (r.Filters.TryGetValue("History", out var historyReq_s) && !bool.TryParse(historyReq_s.Value, out GetHistory))
                throw new ValidationException($"History ({historyReq_s.Value}) is invalid format", StatusCodes.Status400BadRequest);
            var fromDate = DateTime.MinValue;
            if (r.Filters.TryGetValue("FromDate", out var fromDate_s) && !DateTime.TryParse(fromDate_s.Value, out fromDate))
                throw new ValidationException($"FromDate ({fromDate_s.Value}) is invalid format", StatusCodes.Status400BadRequest);
            var toDate = DateTime.MaxValue;
            if (r.Filters.TryGetValue("ToDate", out var toDate_s) && !DateTime.TryParse(toDate_s.Value, out toDate))
                throw new ValidationException($"ToDate ({toDate_s.Value}) is invalid format", StatusCodes.Status400BadRequest);
            // The kanban query receives the parsed values and the whole request; the first
            // argument is null.
            var result = await _commonOrdr.GetPageKanban<TOrder, TItem>(null, fromDate, toDate, GetHistory, r);


            res.Data = new()
            {
                PageInfo = result.PageInfo
            };
            // Each kanban header is mapped on its own and added in the order the query returned.
            result.Items.ForEach(item =>
            {
                var localItem = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderHeaderKanbanResponse>(item);
                res.Data.Items.Add(localItem);
            });
        }
        catch (System.Exception ex)
        {
            var details = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
            context.RequestHeaders.GetValue("CorrelationId"),
            GetType().Name,
            nameof(GetPage),
            context.RequestHeaders.GetValue("TenantId")?.ToString(),
            details,
            ex.StackTrace);

            // Same error mapping as in LookupGetById: details give status, title and joined
            // errors; without details the response is a 500.
            if (details != null)
            {
                res.Status = details.StatusCode;
                res.Title = details.Title;
                if (details.Errors != null)
                {
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(details.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else
                {
                    res.Errors.Add(details.Title, details.Detail);
                }
            }
            else
            {
                res.Status = StatusCodes.Status500InternalServerError;
                res.Errors.Add("ex", ex.Message);
            }
        }

        return res;
    }
    /// <summary>
    /// The change log of one order, read under the order type's doc code.
    /// </summary>
    public async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DocumentRecordLogPageResDtoMessage> GetDocumentRecordLogs(App.Grpc.Protobuf.CustomSharedLib.v1.DTO.GetDocumentRecordLogRequest r, ServerCallContext context)
    {
        var res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DocumentRecordLogPageResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };
        if (!Guid.TryParse(r.RecordId, out Guid Id))
            throw new ValidationException($"Id is invalid format {r.RecordId}", StatusCodes.Status400BadRequest);
        // The doc code comes from the DocCodeAttribute on TOrder; without that attribute the name
        // passed is null.
        var logs = await _documentLogQueries.getRecordLogs<TOrder>(typeof(TOrder).GetCustomAttribute<DocCodeAttribute>()?.Name, Id, r.PageReq);
        res.Data = new() { PageInfo = logs.PageInfo };
        // The page info is copied as it is, and each log row is mapped to the protobuf response.
        res.Data.Items.AddRange(logs.Items.Select(f => _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.DocumentRecordLogResponse>(f)));
        return res;
    }

    /// <summary>
    /// Saves work left pending by Add, Update or ChangeState when they were called with saveChanges
    /// false.
    /// </summary>
    public async Task SaveChangesAsync()
    {
        await _commonOrdr.SaveChangesAsync();
    }

    public async Task<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage> Print(App.Grpc.Protobuf.Common.v1.DTO.CommonActionByIdReqDto r, ServerCallContext context)
    {
        var res = new App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderResDtoMessage()
        {
            Status = StatusCodes.Status200OK
        };
        try
        {
            // If the id does not parse, ToGuidOrNull yields null, .Value throws, and the catch
            // block turns that into an error response.
            var data = await _commonOrdr.Print<TOrder>(r.Id.ToGuidOrNull()!.Value);

            res.Data = new();
            res.Data = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderHeaderResponse>(data);
            // Printed lines are kept in the order returned; only the fallback read sorts them by
            // LineNo.
            if (data.Items != null && data.Items.Count > 0)
            {
                data.Items.ForEach(item =>
                {
                    var orderItem = _mapper.Map<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderLineResponse>(item);
                    res.Data.Items.Add(orderItem);
                });
            }
            else
            {
                var items = await _commonOrdr.GetOrderItems<TItem>(r.Id.ToGuidOrNull()!.Value);
                if (items != null)
                {
                    res.Data.Items.Clear();
                    res.Data.Items.AddRange(_mapper.Map<IEnumerable<App.Grpc.Protobuf.CustomSharedLib.v1.DTO.CommonOrderLineResponse>>(items.OrderBy(f => f.LineNo).ToList()));
                }
            }
        }
        catch (System.Exception ex)
        {
            var details = ex.GetExceptionDetails();
            _logger.LogWarning("CorrelationId:{CorrelationId}, GrpcService:{GrpcService}, Action:{Action}, tenantid:{tenantid} Exception:{Exception} StackTrace:{StackTrace}",
            context.RequestHeaders.GetValue("CorrelationId"),
            GetType().Name,
            nameof(GetPage),
            context.RequestHeaders.GetValue("TenantId")?.ToString(),
            details,
            ex.StackTrace);

            if (details != null)
            {
                res.Status = details.StatusCode;
                res.Title = details.Title;
                if (details.Errors != null)
                {
                    var errors = JsonConvert.DeserializeObject<Dictionary<string, string[]>>(JsonConvert.SerializeObject(details.Errors));
                    errors?.ToList().ForEach(f => { res.Errors.Add(f.Key, string.Join(", ", f.Value)); });
                }
                else
                {
                    res.Errors.Add(details.Title, details.Detail);
                }
            }
            else
            {
                res.Status = StatusCodes.Status500InternalServerError;
                res.Errors.Add("ex", ex.Message);
            }
        }

        return res;
    }


    private async Task<CustomCommonQueryPageResult<CommonOrderResult<TOrder>>> getQry(App.Grpc.Protobuf.Common.v1.DTO.CommonGetPageReqDto r, bool isLookup = false, List<string>? ids = null, CancellationToken cancellationToken = default)
    {

        bool GetHistory = false;
        // A History filter that is missing means false; a value that does not parse as a bool
        // gives 400, which GetAll and the other callers do not catch.
        if (r.Filters.TryGetValue("History", out var historyReq_s) && !bool.TryParse(historyReq_s.Value, out GetHistory))
            throw new ValidationException($"History ({historyReq_s.Value}) is invalid format", StatusCodes.Status400BadRequest);

        // MinValue and MaxValue mean no bound, so the predicate skips a date check unless a date
        // was sent.
        var fromDate = DateTime.MinValue;
        if (r.Filters.TryGetValue("FromDate", out var fromDate_s) && !DateTime.TryParse(fromDate_s.Value, out fromDate))
            throw new ValidationException($"FromDate ({fromDate_s.Value}) is invalid format", StatusCodes.Status400BadRequest);
        var toDate = DateTime.MaxValue;
        if (r.Filters.TryGetValue("ToDate", out var toDate_s) && !DateTime.TryParse(toDate_s.Value, out toDate))
            throw new ValidationException($"ToDate ({toDate_s.Value}) is invalid format", StatusCodes.Status400BadRequest);

        // Both bounds are inclusive on OrderDate. History true keeps only closed or cancelled
        // orders, and false keeps only those that are neither; a null flag counts as false. For
        // example, IsClosed null with IsCancelled true is history.
        Expression<Func<TOrder, bool>> predicate = x =>
            (fromDate > DateTime.MinValue ? x.OrderDate >= fromDate : true) &&
            (toDate < DateTime.MaxValue ? x.OrderDate <= toDate : true) &&
            (GetHistory
                ? ((x.IsClosed ?? false) || (x.IsCancelled ?? false))
                : !((x.IsClosed ?? false) || (x.IsCancelled ?? false)));
        // The query helper applies the page request, the lookup flag, the optional ids and this
        // predicate together.
        return await _queryHelper.GetAsync<TOrder, CommonOrderResult<TOrder>>(r, isLookup, ids, predicate, cancellationToken);
    }

}
