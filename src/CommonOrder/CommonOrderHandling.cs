/*
 * Creates, updates, changes the state of, deletes, reads, pages and prints generic orders, where
 * TEntity is an order header and TItem is one of its lines, all through one shared IDbContext.
 * Creates and updates go through ICustomOrderValidation.SaveValidate, and each one writes a
 * document log entry. State changes go through the approval service. saveOrder, ChangeState and
 * deleteRecord only stage changes on the tracked context, so the caller must then call
 * SaveChangesAsync; Print saves on its own. Results are mapped with Mapster into CommonOrderResult
 * records.
 */
using BuildingBlocks.EFCore;
using BuildingBlocks.Core;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Exceptions;
using BuildingBlocks.ServiceContracts.EfHelpers;
using CustomSharedLib.DocumentLogInfo.Contract;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Contracts;
using CustomSharedLib.OrdersHasApproval.Dtos;
using App.Grpc.Protobuf.Common.v1.DTO;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using CustomSharedLib.Configurations;
using Microsoft.Extensions.Logging;
using CustomSharedLib.OrdersHasApproval.Models;


namespace CustomSharedLib.CommonOrder
{
    /// <summary>
    /// Every public method is generic over its order types, so one instance serves any header type
    /// that derives from OrderWithAmountHeaderBase.
    /// </summary>
    public class CommonOrderHandling : ICommonOrder
    {
        private readonly ICustomOrderValidation _customOrderValidation;
        private readonly IMapper _mapper;
        private readonly IDbContext _context;
        private readonly IOrdersHasApprovalService _ordersHasApprovalService;
        private readonly ILogger<CommonOrderHandling> _logger;

        private readonly ISaveDocumentLogs _saveDocumentLogs;
        private readonly IDocumentLogQueries _docLogQries;
        private readonly ICustomCommonQueryHelper _customQry;
        private readonly IServiceProvider _sp; 


        public CommonOrderHandling(
            ICustomOrderValidation customOrderValidation,
            IMapper mapper,
            IDbContext dbContext,
            IOrdersHasApprovalService ordersHasApprovalService,
            ILogger<CommonOrderHandling> logger,
            ISaveDocumentLogs saveDocumentLogs,
            IDocumentLogQueries docLogQries,
            ICustomCommonQueryHelper customQry ,
            IServiceProvider sp) {
            this._customOrderValidation = customOrderValidation;
            this._mapper = mapper;
            this._context = dbContext;
            this._ordersHasApprovalService = ordersHasApprovalService;
            this._logger = logger;
            this._saveDocumentLogs = saveDocumentLogs;
            this._docLogQries = docLogQries;
            this._customQry = customQry;
            this._sp = sp; 
        }
        /// <summary>
        /// Branches on orderDto.isAdd. Both paths take the entity and its line results from
        /// SaveValidate, and neither path saves to the database.
        /// </summary>
        public async Task<CommonOrderResult<TEntity>> saveOrder<TEntity, TItem>(saveCommonOrderDto orderDto,CancellationToken cancellationToken=default)
         where TEntity : OrderWithAmountHeaderBase
         where TItem : OrderLineWithAmountBase
        {
            var response = new CommonOrderResult<TEntity>();
            TEntity? entry;


            // insert saleOrder 
            if (orderDto.isAdd)
            {
                var orderAdd = await this._customOrderValidation.SaveValidate<TEntity, TItem>(_context, orderDto);
                var orderEntityAdd = orderAdd.order;

                // if from external system
                if (string.IsNullOrEmpty(orderEntityAdd.CorrelationalId))
                {
                    // The Id is read before AddAsync, so it is whatever value SaveValidate gave
                    // the entity.
                    orderEntityAdd.CorrelationalId = orderEntityAdd.Id.ToString();
                }


                // AddAsync only marks the entity as Added; nothing is written until
                // SaveChangesAsync.
                var saleOrderEnt = await _context.Set<TEntity>().AddAsync(orderEntityAdd);
                entry = saleOrderEnt.Entity;

                 // Log Opertaion Record 
                await _saveDocumentLogs.RecordAdded<TEntity, TItem>(
                        entry.Id,
                        entry.FullNo,
                        entry
                  );


                // The with expression replaces the mapped Items with the line results that
                // validation returned.
                return _mapper.Map<CommonOrderResult<TEntity>>(entry) with { Items = orderAdd.itemsResult };
            }

            //validate update and get order obj
            entry = await _context.Set<TEntity>().FindAsync(orderDto.CommonReq.Id.Value, cancellationToken);
            if (entry == null) throw new ServiceDomainException($"Not Found Record with id({orderDto.CommonReq.Id}) !");

            // This shallow copy is taken before SetValues overwrites the tracked entity, so the
            // log can still see the old header values. Reference-type properties stay shared with
            // the tracked entity.
            var clonedRecord = entry with { };


           
            var editedOrder = await _customOrderValidation.SaveValidate<TEntity, TItem>(_context, orderDto);
            var otherEntity = editedOrder.order;


            // SetValues copies only scalar property values from the validated entity onto the
            // tracked one. EF then marks just the columns whose values differ as modified.
            _context.Set<TEntity>().Entry(entry).CurrentValues.SetValues(otherEntity);

            // Each edited line of this order is logged with its stored values and its new ones.
            var otherItemsList = _context.Set<TItem>().Local.Where(i => i.OrderId == entry.Id).Select(i => _context.Set<TItem>().Entry(i)).Where(e => e.State == EntityState.Modified)
                .Select(e => new SaveDocumentLogLineRequest<TItem> { DocumentLineId = e.Entity.Id.ToString(), OldObject = (TItem)e.OriginalValues.ToObject(), NewObject = e.Entity }).ToList();
          
            // Log Opertaion Record 
            await _saveDocumentLogs.RecordUpdated<TEntity, TItem>(
                entry.Id,
                entry.FullNo,
                clonedRecord,
                otherEntity,
                lines: otherItemsList
          );



            // This maps from the validated entity rather than the tracked one; after SetValues
            // both hold the same scalar values.
            return _mapper.Map<CommonOrderResult<TEntity>>(otherEntity) with { Items = editedOrder.itemsResult };
   }

        /// <summary>
        /// Returns the mapped order together with a flag that is true only when the approval
        /// service applied the new state.
        /// </summary>
        public async Task<(CommonOrderResult<TEntity>, bool)> ChangeState<TEntity>(Guid Id, string StateId,string text, CancellationToken cancellationToken = default)
             where TEntity : OrderWithAmountHeaderBase
        {

            TEntity? exist = await _context.Set<TEntity>().FindAsync(Id, cancellationToken);
            if (exist == null) throw new ServiceDomainException($"Not Found Record with id({Id}) !");

            // The comparison trims and ignores case, so a stored "Approved " matches a request for
            // "approved". In that case the current order is returned with false, and the approval
            // service is never called.
            if (exist.StateId.Trim().ToLower() == StateId.Trim().ToLower()) return (_mapper.Map<CommonOrderResult<TEntity>>(exist), false);


            var response = await _ordersHasApprovalService.ChangeOrderState<TEntity>(Id, StateId, exist.FullNo,text,null);
            TEntity entityAfter = exist;
            // On success, the returned entity's values are copied onto the tracked one so that a
            // later save persists them. Otherwise the unchanged entity comes back with false.
            if (response.Item1)
            {
                entityAfter = response.Item2;
                _context.Set<TEntity>().Entry(exist).CurrentValues.SetValues(entityAfter);
                return (_mapper.Map<CommonOrderResult<TEntity>>(entityAfter), true);
            }

            return (_mapper.Map<CommonOrderResult<TEntity>>(entityAfter), false);


        }

        public async Task deleteRecord<TEntity>(Guid Id)
            where TEntity : OrderWithAmountHeaderBase
        {

            TEntity? exist = await _context.Set<TEntity>().FirstOrDefaultAsync(x => x.Id == Id);
            if (exist is null) throw new NotFoundException($"Record is not found", StatusCodes.Status404NotFound);
            // Because the check uses == true, a null IsConfirmed counts as a draft and can be
            // deleted.
            if (exist.IsConfirmed==true) throw new ValidationException("Only draft records can be deleted", StatusCodes.Status400BadRequest);

            // Remove only stages the deletion; SaveChangesAsync must follow.
            _context.Set<TEntity>().Remove(exist);
        }


        public async Task<CommonOrderResult<TEntity>> GetByIdOrder<TEntity>(Guid Id ,bool GetHistory =false)
         where TEntity : OrderWithAmountHeaderBase
        {
            // An empty Guid is rejected before any query runs, and a missing record below also
            // raises a 400 ValidationException.
            if(Id==Guid.Empty) throw new ValidationException("Id is required !", StatusCodes.Status400BadRequest);

            var entity = await _context.Set<TEntity>().FirstOrDefaultAsync( f => f.Id == Id);
            if (entity==null) throw new ValidationException( "Invalid Record Id !", StatusCodes.Status400BadRequest);
            // Unlike GetPageKanban, this method does not query the order's lines here.
            var res = _mapper.Map<CommonOrderResult<TEntity>>(entity);
            var cti = res.Items.Count;
            return res;
        }



        public async Task<GetPageCommonOrderResult<TEntity>> GetPageKanban<TEntity, TItem>(    List<string>? Ids ,
            DateTime? fromDate,DateTime? toDate,
            bool GetHistory = false,
            CommonGetPageReqDto? grpcReq = null,
             CancellationToken cancellationToken = default)
            where TEntity : OrderWithAmountHeaderBase
            where TItem : OrderLineWithAmountBase
        {
            // With no request, paging starts at 5 items and page 1.
            var reqPageSize = grpcReq?.PageSize ?? 5;
            var reqPageIndex = grpcReq?.PageIndex ?? 1;

            const int MinPageSize = 1, MaxPageSize = 20;
            const int DefaultPageSize = 5, DefaultPageIndex = 1;

            var pageIndex = reqPageIndex <= 0 ? DefaultPageIndex : reqPageIndex;
            // Out-of-range values fall back to the defaults rather than being clamped. For
            // example, a page size of 50 or 0 becomes 5, and a page index of -3 becomes 1.
            var pageSize = reqPageSize >= MinPageSize && reqPageSize <= MaxPageSize ? reqPageSize : DefaultPageSize;

            var search = (grpcReq?.Search ?? "").ToLower();


            // When Ids is given, the search is ignored. Otherwise a record matches an exact
            // OrderNo, or its lowercased Series plus OrderNo with hyphens removed, so Series "SO-"
            // with OrderNo 12 matches "so12". GetHistory switches between closed-or-cancelled and
            // open records, with null counting as false. Both date bounds are inclusive.
            // ToListAsync loads every match, so paging happens in memory.
            var queryResult = await _context.Set<TEntity>()
                .Where(x =>
                    (Ids != null
                        ? Ids.Contains(x.Id.ToString())
                        : string.IsNullOrEmpty(search) ||
                          x.OrderNo.ToString() == search ||
                          (x.Series + x.OrderNo.ToString()).ToLower().Replace("-", "").Contains(search.Replace("-", "")))
                )
                .Where(x =>
                    (GetHistory ? (x.IsClosed ?? false) || (x.IsCancelled ?? false) : !((x.IsClosed ?? false) || (x.IsCancelled ?? false)))
                )
                .Where(x => (!fromDate.HasValue || x.OrderDate >= fromDate.Value))
                .Where(x => (!toDate.HasValue || x.OrderDate <= toDate.Value))
                .ApplyFilters(grpcReq?.FiltersV3)
                .ApplyFilters<TEntity, Guid>(grpcReq?.Filters ?? new Google.Protobuf.Collections.MapField<string, CommonPropFilterItemDto>(), _logger)
                .ApplyOrders<TEntity, Guid>(grpcReq?.Orders ?? new Google.Protobuf.Collections.MapField<string, CommonPropOrderValue>(), _logger)
                .ToListAsync();

            // The total counts all matches before paging, and it feeds TotalPages.
            var totalItems = queryResult.Count();

            var entityResultsQuery = queryResult
                .Skip((pageIndex - 1) * pageSize)
                .Take(pageSize)
                .ToList();

            var entityMainObj = entityResultsQuery
                .Select(f => _mapper.Map<CommonOrderResult<TEntity>>(f))
                .ToList();

            var entityItems = _context.Set<TItem>().AsNoTracking();


            // The join runs in memory, matching each header Id on the page to the lines' OrderId.
            // A header with no lines gets an empty Items list.
            var entityResults = entityMainObj
                .GroupJoin(entityItems,
                           t => t.Id,
                           i => i.OrderId,
                           (t, items) => t with { Items = _mapper.Map<List<CustomSharedOrderLineWithAmountResult>>(items) })
                .ToList();

            // The count is divided as a decimal and then rounded up: 11 items with a page size of
            // 5 gives 2.2, which becomes 3 pages, and 0 items gives 0.
            var totalPages = (decimal)totalItems / pageSize;

            return new GetPageCommonOrderResult<TEntity>(
               entityResults,
               new CommonPageInfoResDto
               {
                   PageSize = pageSize,
                   PageIndex = pageIndex,
                   TotalItems = totalItems,
                   TotalPages = (int)Math.Ceiling(totalPages)
               }
           );
        }

        // Tools
        public async Task<List<CustomSharedOrderLineWithAmountResult>?> GetOrderItems<TItem>(Guid OrderId)
          where TItem : OrderLineWithAmountBase
        {

            // An empty Guid is rejected; a valid Id with no lines yields an empty list.
            if( OrderId==Guid.Empty) throw new ValidationException("orderId is required to get its items !", StatusCodes.Status400BadRequest);

            var entityItems = await _context.Set<TItem>().Where(x => x.OrderId == OrderId).ToListAsync();

            if(entityItems == null) return null;
            return entityItems.Select(f => _mapper.Map<CustomSharedOrderLineWithAmountResult>(f)).ToList();


        }

        public async Task SaveChangesAsync()
        {
            // Persists everything staged by saveOrder, ChangeState and deleteRecord in a single
            // call.
            await _context.SaveChangesAsync();
        }

        public async Task<CommonOrderResult<TEntity>> Print<TEntity>(Guid Id)
            where TEntity : OrderWithAmountHeaderBase
        {
            var exist = await _context.Set<TEntity>().FirstOrDefaultAsync(f => f.Id == Id);
            if (exist is null) throw new ValidationException("Record is not found", StatusCodes.Status400BadRequest);
            // A null counter is treated as 0, so the first print stores 1.
            exist.Prints = (exist.Prints ?? 0) + 1;
            // This saves the shared context, which also writes any other changes that are still
            // pending on it.
            await _context.SaveChangesAsync();
            return _mapper.Map<CommonOrderResult<TEntity>>(exist);
        }
    }
}
