/*
 * Turns a save-order request into a new or updated order entity and raises domain events for it,
 * as a generic base that concrete order handlers extend. Handle copies the header and line
 * specific fields, maps the request into a saveCommonOrderDto, and passes it to saveOrderAsync.
 * saveOrderAsync validates through ICustomOrderValidation and runs the beforeSave hooks, then
 * either adds the entity to the context or copies values onto the tracked record and logs the
 * change. Handle then calls the entity-level afterSave hook and attaches created or updated
 * events. Subclasses change behaviour by overriding the virtual hooks, and the _entity property
 * exposes the saved entity to them.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using BuildingBlocks.Core.Model;
using BuildingBlocks.EFCore;
using CustomSharedLib.DocumentLogInfo.Contract;
using CustomSharedLib.DomainEvents;
using CustomSharedLib.Enums;
using CustomSharedLib.Extensions;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Contracts;
using CustomSharedLib.OrdersHasApproval.Dtos;
using FluentValidation;
using MapsterMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;


using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using BuildingBlocks.Exceptions;

namespace CustomSharedLib.CommonOrder.Features.SavingCommonOrder.V1
{
    /// <summary>
    /// Generic over the header entity, its line type and the command, which must derive from
    /// SaveCommonOrderBase of the same entity and line types; the handler answers with a
    /// CommonOrderResult of the entity.
    /// </summary>
    public abstract class SaveCommonOrderBaseHandler<TEntity, TItem, TOrder> : ICommandHandler<TOrder, CommonOrderResult<TEntity>>
    where TEntity : OrderWithAmountHeaderBase
    where TItem : OrderLineWithAmountBase
    where TOrder : SaveCommonOrderBase<TEntity, TItem>
    {
        /// <summary>
        /// Set by Handle once saveOrderAsync returns, so code running later in the same Handle call
        /// sees the saved entity; it keeps the last call's value between calls.
        /// </summary>
        protected TEntity _entity { get; set; }
        private readonly IDbContext _context;
        private readonly ILogger<SaveCommonOrderBaseHandler<TEntity, TItem, TOrder>> _logger;
        private readonly IMapper _mapper;
        private readonly IServiceProvider _sp;
        private readonly ICustomOrderValidation _customOrderValidation;
        private readonly ISaveDocumentLogs _saveDocumentLogs;
        public SaveCommonOrderBaseHandler(IDbContext context, ILogger<SaveCommonOrderBaseHandler<TEntity, TItem, TOrder>> logger, IMapper mapper, IServiceProvider serviceProvider)
        {
            _context = context;
            _logger = logger;
            _mapper = mapper;
            _sp = serviceProvider;
            // Both services are resolved once here from the provider rather than passed in;
            // GetRequiredService throws if either is not registered, so construction fails before
            // any request is handled.
            _saveDocumentLogs = _sp.GetRequiredService<ISaveDocumentLogs>();
            _customOrderValidation = _sp.GetRequiredService<ICustomOrderValidation>();
        }
        public virtual async Task<CommonOrderResult<TEntity>> Handle(TOrder r, CancellationToken cancellationToken)
        {
            Guard.Against.Null(r, nameof(r));
            // Header specific fields are copied into a fresh dictionary; the indexer assignment
            // means a later duplicate key overwrites an earlier one, and a null or empty source
            // leaves the dictionary empty.
            var SpecificFields = new Dictionary<string, string>();
            if (r.req.SpecificFields != null && r.req.SpecificFields.Values?.Count > 0)
            {
                foreach (var requestSpecificField in r.req.SpecificFields)
                {
                    SpecificFields[requestSpecificField.Key] = requestSpecificField.Value;
                }
            }
            // Sale orders and quotations always carry CustomerPo and CustomerNo keys; values
            // already sent are kept and absent keys are added with empty values.
            if (r.orderType == EnumOrderMovementTypes.SO || r.orderType == EnumOrderMovementTypes.SQ)
            {
                if (!SpecificFields.ContainsKey("CustomerPo"))
                {
                    SpecificFields.Add("CustomerPo", "");
                }
                if (!SpecificFields.ContainsKey("CustomerNo"))
                {
                    SpecificFields.Add("CustomerNo", "");
                }
            }
            var saveCommonLinesDto = new List<CustomSharedEditOrderItemWithAmountDto>();
            // Each request line becomes an edit DTO with mapped common and amount parts; its
            // specific fields are set only when the line has at least one, otherwise
            // item.SpecificFields keeps whatever the DTO starts with.
            foreach (var saveCommonOrderItemsWithAmount in r.req.Items)
            {
                var item = new CustomSharedEditOrderItemWithAmountDto();
                item.CommonReq = _mapper.Map<CustomSharedEditOrderItemDto>(saveCommonOrderItemsWithAmount.CommonReq);
                if (saveCommonOrderItemsWithAmount.CommonReq.SpecificFields != null && saveCommonOrderItemsWithAmount.CommonReq.SpecificFields.Values?.Count > 0)
                {
                    var specificFields = new Dictionary<string, string>();
                    foreach (var requestSpecificField in saveCommonOrderItemsWithAmount.CommonReq.SpecificFields)
                    {
                        specificFields[requestSpecificField.Key] = requestSpecificField.Value;
                    }
                    item.SpecificFields = specificFields;
                }
                item.AmountDetials = _mapper.Map<CustomSharedEditOrderItemAmountDto>(saveCommonOrderItemsWithAmount.AmountDetails);
                saveCommonLinesDto.Add(item);
            }
            var commonOrderDto = _mapper.Map<CustomSharedEditOrderDtoV2>(r.req.CommonReq);
            // Only new orders are marked confirmed here, when Equals2 matches StateId against the
            // name of CustomTransactionStatus.Confirmed; the null-conditional passes null when
            // CommonReq is missing.
            if (r.isAdd)
            {
                if ((r.req.CommonReq?.StateId).Equals2(CustomTransactionStatus.Confirmed.ToString()))
                {
                    commonOrderDto.IsConfirmed = true;
                }
            }
            var AmountDetailsDto = _mapper.Map<CustomSharedOrderAmountDto>(r.req.AmountDetails);
            var ReturnDetailsDto = _mapper.Map<CustomSharedOrderReturnDto>(r.req.ReturnDetails);
            var saveCommonRecursionDetailsDto = _mapper.Map<CustomSharedOrderRecurrsionDto>(r.req.RecursionDetails);
            saveCommonOrderDto command = new saveCommonOrderDto()
            {
                CommonReq = commonOrderDto,
                RecursionDetails = saveCommonRecursionDetailsDto,
                AmountDetails = AmountDetailsDto,
                ReturnDetails = ReturnDetailsDto,
                isAdd = r.isAdd,
                orderType = r.orderType,
                SpecificFields = SpecificFields,
                Items = saveCommonLinesDto
            };

            // Updates need a Guid id: for example "abc" fails TryParse and throws
            // ValidationException before anything is saved. A null DeletedItemIds list is treated
            // as empty, giving no deleted ids.
            if (!r.isAdd)
            {
                if (!Guid.TryParse(r.req.Id, out Guid idGuid))
                {
                    throw new ValidationException("Id is invalid format ");
                }
                commonOrderDto.Id = idGuid;
                var deletedItemsIds = _mapper.Map<List<Guid>>((r.req.DeletedItemIds ?? new()).Select(f => f.Id).ToList());
                command.DeletedItemIds = deletedItemsIds;
            }
            // Item1 is the saved order and Item2 its lines from validation; the entity-level
            // afterSave runs next and its returned tuple is not used here.
            var result = await saveOrderAsync(command, r.obj, cancellationToken);
            _entity = result.Item1;
            await afterSave(_entity, result.Item2, r.isAdd, r.obj);
            // On add the order gets events in this order: the operation event when
            // getCommonOrderOperationDomainEvent returns one, any events from the
            // GetDomainEventsAsync hook, then the created event. Updates get only the updated
            // event. Null lines become an empty list in both cases.
            if (r.isAdd)
            {
                var commonOrderOperationDomainEvent = getCommonOrderOperationDomainEvent(_mapper.Map<CommonOrderResult<TEntity>>(_entity), r.orderType, r.isAdd ? EnumOperationType.None : EnumOperationType.Update, SpecificFields);
                if (commonOrderOperationDomainEvent != null)
                {
                    _entity.AddDomainEvent(commonOrderOperationDomainEvent);
                }
                List<IDomainEvent>? extraDomainEvents = await GetDomainEventsAsync(command, _entity, result.Item2, r.isAdd, r.obj);

                if (extraDomainEvents != null && extraDomainEvents.Any())
                {
                    foreach (var domainEvent in extraDomainEvents)
                        _entity.AddDomainEvent(domainEvent);
                }
                _entity.AddDomainEvent(new CommonOrderCreatedDomainEvent<TEntity, TItem>(_entity, result.Item2 ?? new()));
            }
            else
            {
                _entity.AddDomainEvent(new CommonOrderUpdatedDomainEvent<TEntity, TItem>(_entity, result.Item2 ?? new()));

            }


            // The result is mapped from _entity after the events are attached, so it reflects the
            // entity returned by saveOrderAsync.
            return _mapper.Map<CommonOrderResult<TEntity>>(_entity);



        }
        /// <summary>
        /// Maps the order movement type to a source model and module, while the movement type stays
        /// Create. For example, SO gives Order_SaleOrder in POS and GR gives Order_GoodReceive in
        /// INV; PR, PO, PI and ReturnPO keep CRM, and any unlisted type falls back to
        /// Order_PurchaseRequest in CRM.
        /// </summary>
        protected virtual CommonOrderOperationDomainEvent getCommonOrderOperationDomainEvent(CommonOrderResult<TEntity> entity, EnumOrderMovementTypes ordrType, EnumOperationType operationType
        , Dictionary<string, string>? extraFields = null
        , List<Guid>? subCorrelationalIds = null
        , List<OrderOperationItemIntegrationDto>? items = null)
        {
            var orderType = EnumOrderSourceModel.Order_PurchaseRequest;
            var orderModule = EnumOrderModule.CRM;
            var movementType = EnumOrderMovementType.Create;
            switch (ordrType)
            {
                case EnumOrderMovementTypes.PR:
                    orderType = EnumOrderSourceModel.Order_PurchaseRequest;
                    break;
                case EnumOrderMovementTypes.PO:
                    orderType = EnumOrderSourceModel.Order_PurchaseOrder;
                    break;
                case EnumOrderMovementTypes.PI:
                    orderType = EnumOrderSourceModel.Order_PurchaseInvoice;
                    break;
                case EnumOrderMovementTypes.ReturnPO:
                    orderType = EnumOrderSourceModel.Order_ReturnPurchaseOrder;
                    break;
                case EnumOrderMovementTypes.SO:
                    orderType = EnumOrderSourceModel.Order_SaleOrder;
                    orderModule = EnumOrderModule.POS;
                    break;
                case EnumOrderMovementTypes.SQ:
                    orderType = EnumOrderSourceModel.Order_SaleQuotation;
                    orderModule = EnumOrderModule.POS;
                    break;
                case EnumOrderMovementTypes.ReturnSO:
                    orderType = EnumOrderSourceModel.Order_ReturnSaleOrder;
                    orderModule = EnumOrderModule.POS;
                    break;
                case EnumOrderMovementTypes.GD:
                    orderType = EnumOrderSourceModel.Order_GoodDelivery;
                    orderModule = EnumOrderModule.INV;
                    break;
                case EnumOrderMovementTypes.GR:
                    orderType = EnumOrderSourceModel.Order_GoodReceive;
                    orderModule = EnumOrderModule.INV;
                    break;
                default:
                    break;
            }
            var domainEvent = CommonOrderOperationDomainEvent.GetDomainEvent(
                entity
                , orderModule
                , orderType
                , movementType
                , operationType
                , extraFields
                , subCorrelationalIds
                , items);
            // An event whose operation type and record state are both None carries nothing to
            // report, so null is returned and Handle attaches no operation event.
            if (domainEvent.operationType == EnumOperationType.None &&
                                domainEvent.operationRecordState == EnumOperationState.None)
                return null;
            return domainEvent;
        }
        protected virtual async Task<(TEntity Order, List<TItem>? Items)> saveOrderAsync(saveCommonOrderDto orderDto, object? obj = null, CancellationToken cancellationToken = default)
        {
            #region "save record"
            //add
            if (orderDto.isAdd)
            {
                //add you validation handle  
                var validationResult = await _customOrderValidation.SaveValidate<TEntity, TItem>(_context, orderDto);
                // Validation builds the entity and its lines from the DTO; an empty or null
                // CorrelationalId defaults to the order's own Id as text.
                var order = validationResult.order;
                if (string.IsNullOrEmpty(order.CorrelationalId))
                {
                    order.CorrelationalId = order.Id.ToString();
                }
                // The DTO hook runs before the entity hook; the entity hook's returned order
                // replaces the validated one, but its returned lines are ignored in favour of the
                // lines from validation.
                await beforeSave(orderDto, orderDto.isAdd, obj);
                var beforeSaveResult = await beforeSave(order, validationResult.items, orderDto.isAdd, obj);
                order = beforeSaveResult.Order;
                var items = validationResult.items;

                // AddAsync begins tracking the new entity in the context, and the tracked instance
                // is what gets returned.
                var entity = await _context.Set<TEntity>().AddAsync(order);
                return (entity.Entity, items);
            }
            ///update 
            {
                // The existing record is looked up by the DTO id, which Handle has already set
                // from the parsed Guid; a missing record throws ServiceDomainException.
                var order = await _context.Set<TEntity>().FindAsync(new object[] { orderDto.CommonReq.Id.Value }, cancellationToken);
                if (order == null)
                {
                    throw new ServiceDomainException($"Not Found Record with id({orderDto.CommonReq.Id}) !");
                }

                // A record with-expression makes a shallow copy of the loaded values, kept as the
                // before image for the change log.
                var oldOrder = order with { };


                var validationResult = await _customOrderValidation.SaveValidate<TEntity, TItem>(_context, orderDto);
                var validatedOrder = validationResult.order;
                await beforeSave(orderDto, orderDto.isAdd, obj);
                var beforeSaveResult = await beforeSave(validatedOrder, validationResult.items, orderDto.isAdd, obj);
                validatedOrder = beforeSaveResult.Order;
                var items = validationResult.items;




                // Copies the validated order's property values onto the tracked record so the
                // context sees them as changes; the validated instance, not the tracked record, is
                // what gets returned.
                _context.Set<TEntity>().Entry(order).CurrentValues.SetValues(validatedOrder);

                // Logs the change keyed by the record id and the old FullNo, passing the before
                // and after images.
                await _saveDocumentLogs.RecordUpdated<TEntity, TItem>(order.Id, oldOrder.FullNo, oldOrder, validatedOrder, "", "");

                return (validatedOrder, items);
            }
            #endregion
        }
        /// <summary>
        /// Default hook returns the entity and lines unchanged; an override may return a different
        /// order, which saveOrderAsync then uses.
        /// </summary>
        protected virtual async Task<(TEntity Order, List<TItem>? Items)> beforeSave(TEntity entity, List<TItem> items, bool isAdd = true, object? obj = null)
        {
            await Task.FromResult(( entity, items ));
            return (entity, items);
        }
        /// <summary>
        /// Default DTO-level hook does nothing; saveOrderAsync calls it before the entity-level
        /// hook on both add and update.
        /// </summary>
        protected virtual async Task beforeSave(saveCommonOrderDto orderDto, bool isAdd = true, object? obj = null)
        {
            await Task.Run(() =>
            {
                return;
            });
        }
        /// <summary>
        /// Default post-save hook returns its inputs; Handle calls it with the saved entity and
        /// lines and ignores the result.
        /// </summary>
        protected virtual async Task<(TEntity Order, List<TItem>? Items)> afterSave(TEntity entity, List<TItem> items, bool isAdd = true, object? obj = null)
        {
            return await Task.Run(() =>
                        {
                            return (entity, items);
                        });
        }
        /// <summary>
        /// Default DTO-level post-save hook does nothing.
        /// </summary>
        protected virtual async Task afterSave(saveCommonOrderDto orderDto, bool isAdd = true, object? obj = null)
        {
            await Task.Run(() =>
            {
                return;
            });
        }
        /// <summary>
        /// Default returns null, so new orders get no extra events; events returned by an override
        /// are attached after the operation event and before the created event.
        /// </summary>
        protected virtual async Task<List<IDomainEvent>?> GetDomainEventsAsync(saveCommonOrderDto orderDto, TEntity entity, List<TItem> items, bool isAdd = true, object? obj = null)
        {
            return await Task.Run<List<IDomainEvent>?>(() =>
            {
                return (List<IDomainEvent>?)null;
            });
        }
    }
}
