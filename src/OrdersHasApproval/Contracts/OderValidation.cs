/*
 * Validates an order header and its lines against rules chosen by order movement type, and stages
 * the results on an EF Core context. SaveValidate is the entry point: it stores the given context
 * in _context, which GetOrderNo, handleItems, SaveItems and GetCurrentLineNoAsync all read, so
 * they depend on SaveValidate having set it. The header is either mapped fresh with a new id and
 * order number, or merged onto the stored row, and then passes amount, recurrence, return, terms,
 * specific-field and attribute checks. handleItems then splits the lines into new, edited and
 * deleted, and SaveItems builds and checks the new and edited ones. Apart from GetOrderNo saving a
 * newly created counter row, every insert, update and removal here stays pending on the context.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using CustomSharedLib.Configurations;
using CustomSharedLib.CommonOrder;
using CustomSharedLib.CommonOrder.Features;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DocumentMaxNoInfo.Models;
using CustomSharedLib.Extensions;
using CustomSharedLib.LookupConfigs;
using CustomSharedLib.OrdersHasApproval.Dtos;
using CustomSharedLib.OrdersHasApproval.Models;
using CustomSharedLib.WarningIgnoreInfo.Contracts;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;

namespace CustomSharedLib.OrdersHasApproval.Contracts
{
    /// <summary>
    /// Keeps the injected services plus the context of the current SaveValidate call. The context
    /// is the only member that changes after construction.
    /// </summary>
    public record OderValidation : ICustomOrderValidation
    {
        #region fields

        /// <summary>
        /// SaveValidate assigns this at the start of each call. Until then the backing field is
        /// null, so a query helper called on a fresh instance has no context to query.
        /// </summary>
        private BuildingBlocks.EFCore.IDbContext _context { get { return context; } set { context = value; } }
        private BuildingBlocks.EFCore.IDbContext context;
        /// <summary>
        /// Mapster mapper. It turns request DTOs into entities and entities into the result DTOs
        /// returned by SaveValidate.
        /// </summary>
        private readonly IMapper _mapper;
        /// <summary>
        /// Used only as an argument to the custom entity lookup in validateModelPropAttributes.
        /// </summary>
        private readonly ILogger<OderValidation> _logger;
        /// <summary>
        /// Resolves lookup values by document code, so validateModelPropAttributes can check that a
        /// field's value exists in its source list.
        /// </summary>
        private readonly ICustomEntityLookup _customEntityLookup;
        /// <summary>
        /// setDynamicFieldsV2 delegates all of its specific-field handling to this service.
        /// </summary>
        private readonly ICommonOrderSpecificFields _commonOrderSpecificFields;
        /// <summary>
        /// Receives the warning raised in SaveValidate when a header's discount total exceeds its
        /// subtotal.
        /// </summary>
        private readonly IWarningIgnoreService _warningIgnoreService;

        #endregion

        #region ctor
        /// <summary>
        /// Takes only services. The database context arrives later, per call, through SaveValidate.
        /// </summary>
        public OderValidation(
                IMapper mapper,
                ILogger<OderValidation> logger,
                ICustomEntityLookup customEntityLookup,
                ICommonOrderSpecificFields commonOrderSpecificFields,
                IWarningIgnoreService warningIgnoreService)
        {
            _mapper = mapper;
            _logger = logger;
            _customEntityLookup = customEntityLookup;
            _commonOrderSpecificFields = commonOrderSpecificFields;
            _warningIgnoreService = warningIgnoreService;
        }
        #endregion



        #region helper
        /// <summary>
        /// Returns the next free order number for TOrder's document code, series and order year. It
        /// keeps a counter in DocumentsMaxNo: the counter row is read, or created with MaxNo 0 when
        /// missing, then incremented and zero-padded to 8 digits. Numbers already used by a TOrder
        /// are skipped. TOrder must carry a DocCodeAttribute, because its Name is read with no null
        /// check.
        /// </summary>
        private async Task<string> GetOrderNo<TOrder>(TOrder order) where TOrder : OrderWithAmountHeaderBase
        {
            // A missing series is keyed as an empty string, so orders without a series share one
            // counter per year.
            var docSeries = "";
            if (!string.IsNullOrEmpty(order.Series))
            {
                docSeries = order.Series;
            }
            long maxNo = 0;
            // The counter row is unique per document code, series and calendar year of OrderDate,
            // so numbering starts again for each new year.
            var maxNoConfig = await this._context.Set<DocumentsMaxNo>().FirstOrDefaultAsync(f => (f.DocCode == typeof(TOrder).GetCustomAttribute<DocCodeAttribute>().Name) && f.Series == docSeries && f.TheYear == order.OrderDate.Year);
            if (maxNoConfig == null)
            {
                // A Documents row with this document code is expected to exist, because its Id is
                // read without a null check.
                var documentId = await _context.Set<Documents>().Where(f => f.DocCode == typeof(TOrder).GetCustomAttribute<DocCodeAttribute>().Name).FirstOrDefaultAsync();
                maxNoConfig = (await _context.Set<DocumentsMaxNo>().AddAsync(new DocumentsMaxNo()
                {
                    DocCode = typeof(TOrder).GetCustomAttribute<DocCodeAttribute>().Name,
                    DocumentId = documentId.Id,
                    MaxNo = maxNo,
                    Series = docSeries,
                    TheYear = order.OrderDate.Year
                })).Entity;
                // Saving here writes the new counter row at once. It also writes anything else
                // already pending on the same context.
                await _context.SaveChangesAsync();
            }
            else
            {
                maxNo = maxNoConfig.MaxNo;
            }
            // Example: a stored MaxNo of 41 gives the candidate 42, formatted as "00000042".
            maxNo += 1;
            var _NoStr = generateNoStr(maxNo, 8);
            // The existence check matches on OrderNo alone, across every series and year of
            // TOrder. If "00000042" is already taken, the loop moves on to "00000043", and so on.
            while (_context.Set<TOrder>().Any(f => f.OrderNo == _NoStr))
            {
                maxNo++;
                _NoStr = generateNoStr(maxNo, 8);
            }
            //increase orderNo
            if (maxNoConfig != null)
            {
                // Only the loaded or added counter entity is updated here. The new maximum is
                // written to the database when the context is next saved.
                maxNoConfig.MaxNo = maxNo;
            }
            else
            {//not reached: the first time, the row is added above
                var documentId = await _context.Set<Documents>().Where(f => f.DocCode == typeof(TOrder).GetCustomAttribute<DocCodeAttribute>().Name).FirstOrDefaultAsync();
                await _context.Set<DocumentsMaxNo>().AddAsync(new DocumentsMaxNo()
                {
                    DocCode = typeof(TOrder).GetCustomAttribute<DocCodeAttribute>().Name,
                    DocumentId = documentId.Id,
                    MaxNo = maxNo,
                    Series = docSeries,
                    TheYear = order.OrderDate.Year
                });
            }

            return _NoStr;
        }
        /// <summary>
        /// Left-pads the decimal text of no with zeros up to noLen characters. For example, 42 with
        /// length 8 gives "00000042". A number that already has noLen or more digits is returned
        /// unchanged, so 123456789 stays 9 characters.
        /// </summary>
        private string generateNoStr(long no, int noLen)
        {
            string _NoStr = "";
            if (no.ToString().Length < noLen)
            {
                for (int i = 0; i < noLen - no.ToString().Length; i++)
                {
                    _NoStr += "0";
                }
            }
            _NoStr += no.ToString();
            return _NoStr;
        }

        /// <summary>
        /// Reconciles the request lines with the lines stored for the order. It sorts the request
        /// lines into new and edited, fills in a default warehouse, checks that edited ids exist,
        /// lets SaveItems build and stage the entities, and stages deletions. It returns the header
        /// together with the stored lines left untouched plus the lines SaveItems produced. When
        /// there are neither items nor deletions, the list it returns is null.
        /// </summary>
        private async Task<(TOrder, List<TItem>)>
        handleItems<TOrder, TItem>
        (
        TOrder order,
        List<CustomSharedEditOrderItemWithAmountDto> items,
        List<Guid> deletedIds,
        OrdrTypeDetails ordrTypeDetails,
        Enums.EnumOrderMovementTypes orderType
        )
        where TOrder : OrderWithAmountHeaderBase
        where TItem : OrderLineWithAmountBase
        {
            // Lines copy order.Id into their orderId below, so the header needs an id before they
            // are processed.
            if (order.Id == Guid.Empty)
            {
                order.Id = Guid.NewGuid();
            }
            // In this early return, stored lines are not loaded, and the null list tells
            // SaveValidate there are no lines to report.
            if ((items == null || !items.Any()) && (deletedIds == null || deletedIds.Count() == 0))
            {
                return (order, null);
            }
            List<CustomSharedEditOrderItemWithAmountDto> newItems = new List<CustomSharedEditOrderItemWithAmountDto>();
            List<CustomSharedEditOrderItemWithAmountDto> editItems = new List<CustomSharedEditOrderItemWithAmountDto>();
            if (deletedIds == null)
            {
                deletedIds = new List<Guid>();
            }
            // Each DTO receives the header id. SaveItems matches edited lines on both line id and
            // this order id, so a line id that belongs to another order is not found.
            foreach (var item in items ?? new List<CustomSharedEditOrderItemWithAmountDto>())
            {
                item.CommonReq.orderId = order.Id;
                // A null or empty line id marks a new line. Any other id is treated as an edit of
                // an existing line.
                if (item.CommonReq.Id == null || item.CommonReq.Id == Guid.Empty)
                { //add item
                    newItems.Add(item);
                }
                else
                {//edit item 
                    editItems.Add(item);
                }
                // When the order type requires a warehouse, a line without one inherits the
                // header's warehouse. The request is rejected only when both are missing.
                if (ordrTypeDetails.WarehouseIsRequired)
                {
                    if (item.CommonReq.WarehouseId == null)
                    {
                        if (order.WarehouseId == null)
                        {
                            throw new ValidationException("Warehouse is required", StatusCodes.Status400BadRequest);
                        }
                        item.CommonReq.WarehouseId = order.WarehouseId;
                    }
                }
            }
            // Loads this order's stored lines, leaving out those being deleted. An edit that
            // targets a line also listed in deletedIds therefore fails the existence check below.
            List<TItem> entries = await _context.Set<TItem>().Where(f => f.OrderId == order.Id && !deletedIds.Contains(f.Id)).ToListAsync();
            var returnedInfo = new List<CustomSharedEditOrderItemWithAmountDto>();
            if (entries != null && entries.Count > 0)
            {
                foreach (var entry in entries)
                {
                    returnedInfo.Add(new CustomSharedEditOrderItemWithAmountDto()
                    {
                        CommonReq = _mapper.Map<CustomSharedEditOrderItemDto>(entry),
                        AmountDetials = _mapper.Map<CustomSharedEditOrderItemAmountDto>(entry)
                    });
                }
                // Every edited id must be among the loaded lines, or the request fails with 400.
                // When the order has no stored lines, this block is skipped, and SaveItems later
                // raises 404 for the unknown id.
                if (editItems != null && editItems.Count > 0)
                {
                    foreach (var item in editItems)
                    {
                        if (!entries.Where(f => f.Id == item.CommonReq.Id).Any())
                        {
                            throw new ValidationException($"Item Not Found ({item.CommonReq.Id})", StatusCodes.Status400BadRequest);
                        }
                    }
                }
            }
            //mapping new entity
            returnedInfo.AddRange(newItems);
            var addedEntryies = new List<TItem>();
            if (newItems != null && newItems.Count > 0)
            {
                foreach (var item in newItems)
                {
                    var entry = _mapper.Map<TItem>(item);

                    addedEntryies.Add(entry);
                }
            }
            //save items
            var returnedEntries = await SaveItems<TOrder, TItem>(newItems.Concat(editItems ?? new List<CustomSharedEditOrderItemWithAmountDto>()).ToList(), order, ordrTypeDetails, orderType);
            //delete item/items
            if (deletedIds != null && deletedIds.Count > 0)
            {
                // Deletion is limited to lines of this order, so ids that belong to other orders'
                // lines are silently ignored. The removal is only staged.
                var deletedItems = await _context.Set<TItem>().Where(f => deletedIds.Contains(f.Id) && f.OrderId == order.Id).ToListAsync();
                _context.Set<TItem>().RemoveRange(deletedItems);
            }
            //returned item/items
            var unEditedItems = new List<TItem>();
            // Builds the returned list from the stored lines that were not edited, followed by the
            // new and edited entities. Example: stored A, B, C; edit B, delete C, add D. Then
            // entries is A, B, unEditedItems gets A, and the result is A, D, B'.
            if (editItems != null && editItems.Count > 0)
            {//get unedited items
                if (entries != null)
                    foreach (var item in entries)
                    {
                        if (!editItems.Where(f => f.CommonReq.Id == item.Id).Any())
                        {
                            unEditedItems.Add(item);
                        }
                    }
            }
            else
            {
                // With no edits, every loaded, non-deleted line is returned as it is, followed by
                // any new lines.
                unEditedItems.AddRange(entries);
            }
            // get new added and edited
            unEditedItems.AddRange(returnedEntries);
            return (order, unEditedItems);
        }

        #endregion

        #region methods

        /// <summary>
        /// Builds one entity per DTO and applies the order-type rules to it. A new line is mapped,
        /// filled with header defaults, and given a fresh id and the next line number. An edited
        /// line is the stored row merged with the non-null request values. After the quantity,
        /// amount, unit, price, schedule and sign checks, the entity is staged for insert or update
        /// and then checked against its attributes. The first failing line throws, and lines staged
        /// before it stay pending on the context.
        /// </summary>
        private async Task<List<TItem>> SaveItems<TOrder, TItem>(List<CustomSharedEditOrderItemWithAmountDto> Items, TOrder order, OrdrTypeDetails ordrTypeDetails, Enums.EnumOrderMovementTypes orderType)
                where TOrder : OrderWithAmountHeaderBase
                where TItem : OrderLineWithAmountBase
        {
            var entries = new List<TItem>();
            if (Items.Count > 0)
            {
                foreach (var r in Items)
                {
                    TItem entry;
                    bool IsNew = true;
                    entry = _mapper.Map<TItem>(r.CommonReq);
                    if (r.CommonReq.Id == null || r.CommonReq.Id == Guid.Empty)
                    { //add item
                        // A missing or DateTime.MinValue schedule date falls back to the header's
                        // date. Warehouse, location and their code fields fall back to the
                        // header's values in the same way.
                        entry = _mapper.Map<TItem>(r.CommonReq) with
                        {
                            SchedualDate = (r.CommonReq.SchedualDate ?? DateTime.MinValue) == DateTime.MinValue ? order.SchedualDate : r.CommonReq.SchedualDate,
                            WarehouseId = r.CommonReq.WarehouseId ?? order.WarehouseId,
                            LocationId = r.CommonReq.LocationId ?? order.LocationId,
                            TargetWarehouseId = r.CommonReq.TargetWarehouseId ?? order.TargetWarehouseId,
                            TargetLocationId = r.CommonReq.TargetLocationId ?? order.TargetLocationId,
                            OrderId = order.Id,
                            WarehouseCode = r.CommonReq.WarehouseCode ?? order.WarehouseCode,
                            LocationCode = r.CommonReq.LocationCode ?? order.LocationCode,
                            TargetWarehouseCode = r.CommonReq.TargetWarehouseCode ?? order.TargetWarehouseCode,
                            TargetLocationCode = r.CommonReq.TargetLocationCode ?? order.TargetLocationCode
                        };
                        entry.Id = Guid.NewGuid();
                        // Takes the highest LineNo of this order, in the database and among
                        // entities tracked locally, plus one. That way several new lines in one
                        // call get consecutive numbers, for example 4 and then 5 after a stored
                        // maximum of 3.
                        entry.LineNo = (int)await GetCurrentLineNoAsync<TItem>(f => f.OrderId == entry.OrderId);
                    }
                    else
                    {//edit item 
                        IsNew = false;
                        // Uses the orderId that handleItems wrote into the DTO, so the row must
                        // belong to the order being saved.
                        TItem data = await _context.Set<TItem>().Where(f => (f.Id == r.CommonReq.Id && f.OrderId == r.CommonReq.orderId)).FirstOrDefaultAsync();
                        if (data == null)
                        {
                            throw new NotFoundException("Item RECORD NOT FOUND " + r.CommonReq.Id, StatusCodes.Status404NotFound);
                        }
                        // The with expression makes a copy, and the tracked row stays unchanged
                        // until its values are copied over further down. Location and target
                        // fields fall back to the header, not to the stored line. Omitting them in
                        // an edit therefore replaces the line's values with the header's.
                        entry = data with
                        {
                            ItemId = r.CommonReq.ItemId ?? data.ItemId,
                            Qty = r.CommonReq.Qty ?? data.Qty,
                            ItemDesc = r.CommonReq.ItemDesc ?? data.ItemDesc,
                            WarehouseId = r.CommonReq.WarehouseId ?? data.WarehouseId,
                            UnitId = r.CommonReq.UnitId ?? data.UnitId,
                            UnitFactor = r.CommonReq.UnitFactor ?? data.UnitFactor,
                            SchedualDate = r.CommonReq.SchedualDate ?? data.SchedualDate,
                            CustomFields = r.CommonReq.CustomFields ?? data.CustomFields,
                            LocationId = r.CommonReq.LocationId ?? order.LocationId,
                            TargetWarehouseId = r.CommonReq.TargetWarehouseId ?? order.TargetWarehouseId,
                            TargetLocationId = r.CommonReq.TargetLocationId ?? order.TargetLocationId,
                            ItemCode = r.CommonReq.ItemCode ?? data.ItemCode,
                            WarehouseCode = r.CommonReq.WarehouseCode ?? data.WarehouseCode,
                            UnitCode = r.CommonReq.UnitCode ?? data.UnitCode,
                            TargetWarehouseCode = r.CommonReq.TargetWarehouseCode ?? order.TargetWarehouseCode,
                            TargetLocationCode = r.CommonReq.TargetLocationCode ?? order.TargetLocationCode
                        };

                    }
                    // Runs on the merged result, so an edit that leaves a stored zero quantity
                    // unchanged is also rejected when the type disallows zero.
                    if (!ordrTypeDetails.AllowZeroQty && (entry.Qty) == 0)
                    {
                        throw new ValidationException($"Invalid quantity ({entry.Qty})", StatusCodes.Status400BadRequest);
                    }
                    // Amount is recomputed on the next line as Price × Qty, so a requested Amount
                    // does not survive. Example: price 2.5 and quantity 4 give an Amount of 10.
                    if (r.AmountDetials != null && ordrTypeDetails.HasAmount)
                    {
                        entry.Price = r.AmountDetials.Price ?? entry.Price;
                        entry.Amount = r.AmountDetials.Amount ?? entry.Amount;
                        entry.Amount = entry.Price * (decimal)entry.Qty;
                        entry.PriceUnitId = r.AmountDetials.PriceUnitId ?? entry.PriceUnitId;
                        entry.PriceUnitCode = r.AmountDetials.PriceUnitCode ?? entry.PriceUnitCode;
                        entry.PriceUnitFactor = r.AmountDetials.PriceUnitFactor ?? entry.PriceUnitFactor;
                        if (ordrTypeDetails.HasDiscount)
                        {
                            // A line discount percent is kept only when the header uses percentage
                            // discounts; otherwise it is 0. The discount amount is copied as sent,
                            // including null.
                            entry.DiscountPercent = order.IsPercentageDiscount == true ? r.AmountDetials.DiscountPercent : 0;
                            entry.DiscountAmount = r.AmountDetials.DiscountAmount;
                        }
                        else
                        {
                            entry.DiscountPercent = 0;
                            entry.DiscountAmount = 0;
                        }
                        if (ordrTypeDetails.HasTax)
                        {
                            entry.VatPercent = r.AmountDetials.VatPercent ?? entry.VatPercent;
                            entry.VatCodeId = r.AmountDetials.VatCodeId ?? entry.VatCodeId;
                            entry.VatAmount = r.AmountDetials.VatAmount != null ? r.AmountDetials.VatAmount : entry.VatAmount;
                            entry.VatCode = r.AmountDetials.VatCode ?? entry.VatCode;
                        }
                        else
                        {
                            // Without tax, the VAT fields are cleared, but VatCode keeps whatever
                            // the mapping or stored row held.
                            entry.VatAmount = 0;
                            entry.VatCodeId = null;
                            entry.VatPercent = 0;
                        }

                        // NetPrice is the per-unit amount after discount. Example: Amount 10,
                        // discount 1, quantity 4 gives 9 / 4 = 2.25. With inclusive tax at a
                        // VatPercent of 0.15, that becomes 2.25 / 1.15 ≈ 1.9565. A quantity of
                        // zero reaching this division throws DivideByZeroException.
                        var calculatedAmount = Math.Abs(entry.Amount) - Math.Abs(entry.DiscountAmount ?? 0);
                        if (order.IsInclusiveTax == true)
                        {
                            entry.NetPrice = calculatedAmount / Math.Abs((decimal)entry.Qty) / (decimal)(1 + (entry.VatPercent ?? 0));
                        }
                        else
                        {
                            entry.NetPrice = (calculatedAmount / Math.Abs((decimal)entry.Qty));
                        }
                    }
                    // Without a price unit, the price is taken to be per quantity unit, and the
                    // unit's id, code and factor are copied.
                    if (entry.PriceUnitId == null)
                    {
                        entry.PriceUnitId = entry.UnitId;
                        entry.PriceUnitCode = entry.UnitCode;
                        entry.PriceUnitFactor = entry.UnitFactor;
                    }
                    // Unit factors must be positive. Zero or negative values are rejected,
                    // whatever the order type.
                    if (entry.UnitFactor <= 0)
                    {
                        throw new ValidationException($"Invalid unit factor ({entry.UnitFactor})", StatusCodes.Status400BadRequest);
                    }
                    if (ordrTypeDetails.ItemPriceRequired && entry.Price <= 0)
                    {
                        throw new ValidationException($"Item Price is required", StatusCodes.Status400BadRequest);
                    }
                    // The entity is listed before the remaining checks. A later failure throws, so
                    // the list is never returned in that case.
                    entries.Add(entry);

                    // When both units are the same, the price unit factor is forced to match the
                    // unit factor, so the two cannot disagree.
                    if (entry.PriceUnitId == entry.UnitId)
                    {
                        entry.PriceUnitFactor = entry.UnitFactor;
                    }
                    if (ordrTypeDetails.HasAmount && entry.PriceUnitFactor <= 0)
                    {
                        throw new ValidationException($"Invalid price unit factor ({entry.PriceUnitFactor})", StatusCodes.Status400BadRequest);
                    }
                    // If neither the line nor the header has a schedule date, the line is
                    // rejected.
                    if (ordrTypeDetails.SchedualDateIsRequired)
                    {
                        //if not exists at form
                        //get default item schedualDate => order
                        entry.SchedualDate = entry.SchedualDate ?? order.SchedualDate;

                        if (entry.SchedualDate == null)
                        {
                            throw new ValidationException("Schedual date is required", StatusCodes.Status400BadRequest);
                        }
                    }
                    // Sign rule: normal orders reject negative quantities and return orders reject
                    // positive ones. For example, -3 passes on a return order but 3 fails. Zero
                    // passes this test either way.
                    if (!ordrTypeDetails.AllowNegativeQty)
                    {
                        if ((entry.Qty) < 0 && order.IsReturnOrder != true || (entry.Qty) > 0 && order.IsReturnOrder == true)
                        {
                            throw new ValidationException($"Invalid quantity ({entry.Qty})", StatusCodes.Status400BadRequest);
                        }
                    }
                    // Specific fields sent beside the line DTO take precedence over those inside
                    // CommonReq.
                    await setDynamicFieldsV2<TItem>(entry, IsNew, r.SpecificFields ?? r.CommonReq.SpecificFields); //should be set before validation
                    entry.Validate();
                    // New entities are added. Edits copy the merged values onto the tracked
                    // instance, so EF Core records the change as an update of the existing row.
                    if (IsNew)
                    {
                        await _context.Set<TItem>().AddAsync(entry);
                    }
                    else
                    {
                        // Re-reads the row by id alone. Because the earlier query is made on the
                        // same context, this normally resolves to the instance the context already
                        // tracks.
                        TItem entity = await _context.Set<TItem>().Where(f => f.Id == entry.Id).FirstOrDefaultAsync();
                        if (entity == null)
                        {
                            throw new NotFoundException("Item RECORD NOT FOUND " + r.CommonReq.Id, StatusCodes.Status404NotFound);
                        }
                        _context.Set<TItem>().Entry(entity).CurrentValues.SetValues(entry);
                    }
                    // Attribute checks run after staging, so a failure here leaves this entity
                    // pending on the context.
                    await validateModelPropAttributes<TItem>(entry, IsNew);
                }
            }
            return entries;
        }

        /// <summary>
        /// Recomputes a line's amount, discount and VAT, and returns a modified copy of the line.
        /// Example: price 115, VAT 0.15, inclusive tax gives 100 per unit. Quantity 2 gives 200,
        /// and a 0.1 percentage discount is 20. VAT is (200 - 20) × 0.15 = 27. The result is Amount
        /// 180, Discount 20, VAT 27. On a return with quantity -2, the same values come out
        /// negated.
        /// </summary>
        private TItem CalcOrderItemVatAndDiscount<TOrder, TItem>(TItem item, TOrder order) where TOrder : OrderWithAmountHeaderBase
            where TItem : OrderLineWithAmountBase
        {
            double? SourceDiscountofAmount = 0;
            decimal? discount;
            decimal discountedAmount, amount, NetPrice, VatAmount;
            discount = 0;
            discountedAmount = item.Amount;
            amount = item.Amount;
            amount = item.Price;
            // Return orders use a sign of -1. Their quantity must be negative, while normal orders
            // need a positive quantity.
            var sign = order.IsReturnOrder == true ? -1 : 1;
            if (sign > 0)
            {
                if (item.Qty <= 0)
                {
                    throw new ValidationException($"The quantity  must be greate than zero ({item.Qty})", StatusCodes.Status400BadRequest);
                }
            }
            if (sign < 0)
            {
                if (item.Qty >= 0)
                {
                    throw new ValidationException($"quantity must be negative value ({item.Qty})", StatusCodes.Status400BadRequest);
                }
            }
            // VatPercent is a fraction between 0 and 1 (0.15, not 15). A null value passes,
            // because comparisons with null are false.
            if (item.VatPercent < 0 || item.VatPercent > 1)
            {
                throw new ValidationException("The Vat value must be between (0 and 1)", StatusCodes.Status400BadRequest);
            }
            // With inclusive tax, the VAT is taken out of the unit price before the amount is
            // calculated.
            if (order.IsInclusiveTax == true)
            {
                amount = item.Price / (decimal)(1 + (item.VatPercent ?? 0));
            }
            if (item.Price <= 0 || amount < 0)
            {
                throw new ValidationException($"The price  must be greate than zero ({item.Price})", StatusCodes.Status400BadRequest);
            }
            discountedAmount = amount * (decimal)item.Qty;
            // Line-level discounts apply only when the discount is not set at order level. With
            // percentage discounts, the discount is the line amount times DiscountPercent, which
            // must lie between 0 and 1. Otherwise any nonzero DiscountAmount is used as it is.
            if (order.DiscountAsOrderLevel != true)
            {
                if (order.IsPercentageDiscount == true)
                {
                    if (item.DiscountPercent < 0 || item.DiscountPercent > 1)
                    {
                        throw new ValidationException("The Discount value must be between (0 and 1)", StatusCodes.Status400BadRequest);
                    }
                    discount = discountedAmount * (decimal?)item.DiscountPercent;
                    SourceDiscountofAmount = item.DiscountPercent;
                }
                //if discount present item level
                else
                if (Math.Abs(item.DiscountAmount ?? 0) > 0)
                {
                    discount = (item.DiscountAmount ?? 0);
                }
            }
            // Compares magnitudes, so the rule holds for both normal and return orders.
            if (Math.Abs(discount ?? 0) > Math.Abs(discountedAmount))
            {
                throw new ValidationException("The Discount must be lower than Amount ", StatusCodes.Status400BadRequest);
            }
            // After the quantity sign checks above, this confirms the pre-discount amount carries
            // the sign expected for the order kind.
            if (sign > 0)
            {
                if (discountedAmount <= 0)
                {
                    throw new ValidationException($"amount must be greater than zero ({discountedAmount})", StatusCodes.Status400BadRequest);
                }
            }
            if (sign < 0)
            {
                if (discountedAmount >= 0)
                {
                    throw new ValidationException($"amount must be negative value ({discountedAmount})", StatusCodes.Status400BadRequest);
                }
            }
            // The discount and VAT are computed on magnitudes, and the order sign is applied once
            // when the copy is built.
            discountedAmount = Math.Abs(discountedAmount) - Math.Abs(discount ?? 0);
            VatAmount = (discountedAmount * (decimal)(item.VatPercent ?? 0));
            var ret = item with
            {
                Amount = sign * Math.Abs(discountedAmount),
                DiscountPercent = SourceDiscountofAmount,
                DiscountAmount = sign * Math.Abs(discount ?? 0),
                VatAmount = sign * Math.Abs(VatAmount),
                VatPercent = item.VatPercent
            };
            // Maps a zero or null discount or VAT to plain 0, whatever sign the zero carries after
            // the multiplication.
            ret.DiscountAmount = (Math.Abs(ret.DiscountAmount ?? 0) == 0) ? 0 : ret.DiscountAmount;
            ret.VatAmount = (Math.Abs(ret.VatAmount ?? 0) == 0) ? 0 : ret.VatAmount;
            return ret;
        }
        /// <summary>
        /// Rolls the lines up into the header totals. SubTotal is the sum of |Qty × NetPrice|. Tax
        /// and discount sums are also taken as magnitudes, and an order-level discount replaces the
        /// summed line discounts. Example: subtotal 230, percentage 0.1, taxes 34.5 gives a
        /// discount of 23 and a total of 241.5. A return order stores -230, -23, -34.5 and -241.5.
        /// </summary>
        private void calOrderAmounts<TOrder, TItem>(List<TItem> lstItems, TOrder order, List<Guid> deletedIds)
            where TOrder : OrderWithAmountHeaderBase
            where TItem : OrderLineWithAmountBase
        {

            decimal tempTotalAmount = 0;
            decimal tempSubTotal = 0;
            decimal? TotalDiscounts = 0;
            decimal? TotalTaxs = 0;
            var lstIds = lstItems.Select(x => x.Id).ToList().Concat((deletedIds ?? new List<Guid>()).ToList()).ToList();
            foreach (var item in lstItems)
            {
                tempSubTotal += Math.Abs((decimal)item.Qty * item.NetPrice);
                TotalTaxs += Math.Abs(item.VatAmount ?? 0);
                TotalDiscounts += Math.Abs(item.DiscountAmount ?? 0);
            }
            //handle discount
            if (order.DiscountAsOrderLevel == true)//this logic if overall order
            {
                if (order.IsPercentageDiscount == true)
                {
                    TotalDiscounts = (tempSubTotal * (decimal)(order.DiscountPercent ?? 0));
                }
                else
                {
                    TotalDiscounts = (Math.Abs(order.DiscountTotal ?? 0));
                }



            }
            // The discount may equal the subtotal but not exceed it. A null discount passes,
            // because the comparison with null is false.
            if (TotalDiscounts > tempSubTotal)
                throw new ValidationException("The Discount must be lower than Amount ", StatusCodes.Status400BadRequest);
            tempTotalAmount = tempSubTotal - (TotalDiscounts ?? 0);
            tempTotalAmount += TotalTaxs ?? 0;
            int sign = 1;
            if (order.IsReturnOrder == true)
            {
                sign = -1;
            }
            order.TaxTotal = sign * TotalTaxs;
            order.SubTotal = sign * tempSubTotal;
            order.TotalAmount = sign * tempTotalAmount;
            order.DiscountTotal = sign * (TotalDiscounts ?? 0);
            // A zero discount or tax total is stored as plain 0 after the sign is applied.
            order.DiscountTotal = Math.Abs(order.DiscountTotal ?? 0) == 0 ? 0 : order.DiscountTotal;
            order.TaxTotal = Math.Abs(order.TaxTotal ?? 0) == 0 ? 0 : order.TaxTotal;
        }
        /// <summary>
        /// Entry point that validates and prepares a whole order save. It reads the type flags,
        /// builds the header for an add or an edit, applies the amount, recurrence, return and
        /// terms rules, runs the specific-field, entity and attribute checks, and then reconciles
        /// the lines through handleItems. It returns the staged header and lines together with
        /// result DTOs. Only fields the order type supports are filled in those DTOs.
        /// </summary>
        public async Task<saveCommonOrderResultDto<TOrder, TItem>>
                SaveValidate<TOrder, TItem>(IDbContext _context, saveCommonOrderDto orderDto)
                where TOrder : OrderWithAmountHeaderBase
                where TItem : OrderLineWithAmountBase

        {
            var orderType = orderDto.orderType;
            var orderEditDto = orderDto.CommonReq;
            var AmountDetails = orderDto.AmountDetails;
            var RecursionDetails = orderDto.RecursionDetails;
            var ReturnDetails = orderDto.ReturnDetails;
            var IsAdd = orderDto.isAdd;


            // Must come first, because every later query helper reads this field rather than a
            // parameter.
            this._context = _context;
            var ordrTypeDetails = GetOrdrTypeDetails(orderType);
            var entry = _mapper.Map<TOrder>(orderDto.CommonReq);

            if (IsAdd)
            {
                // The series is normalized before the null check, with an empty string standing in
                // when CommonReq is null.
                var series = CustomExtensions.GetSeriesCode(orderDto.CommonReq?.Series ?? "");

                if (orderDto.CommonReq == null)
                {
                    throw new NotFoundException($"Invalid common req param", StatusCodes.Status404NotFound);
                }

                entry = _mapper.Map<TOrder>(orderDto.CommonReq);
                entry.Id = Guid.NewGuid();
                entry.Series = series;
                // A caller-supplied number must be unique within its series and does not advance
                // the counter. GetOrderNo later skips numbers that are taken, so an automatic
                // number will not collide with it.
                if (!string.IsNullOrEmpty(orderDto.CommonReq.OrderNo))
                {
                    if (await _context.Set<TOrder>().Where(f => f.Series == series && f.OrderNo == orderDto.CommonReq.OrderNo).AnyAsync())
                    {
                        throw new ValidationException($"OrderNo is({series}{orderDto.CommonReq.OrderNo}) exists", StatusCodes.Status400BadRequest);
                    }
                }
                else
                {
                    entry.OrderNo = await this.GetOrderNo<TOrder>(entry);
                }
                // IsConfirmed is true only when StateId matches the Confirmed status name under
                // Equals2.
                if (CustomSharedLibExtensions.Equals2(entry.StateId, CustomTransactionStatus.Confirmed.ToString()))
                {
                    entry.IsConfirmed = true;
                }
                else
                {
                    entry.IsConfirmed = false;
                }
                // Compares calendar dates in UTC, so an order dated one day after the current UTC
                // date is rejected.
                if (entry.OrderDate.Date > DateTime.UtcNow.Date)
                {
                    throw new ValidationException("You cannot add an order with a future date.", StatusCodes.Status400BadRequest);
                }

            }
            else
            {
                // Editing is allowed only for a stored order that is not released, not approved
                // and not sent for approval. Each of those states returns its own 400 message.
                var r = await _context.Set<TOrder>().Where(f => f.Id == orderDto.CommonReq.Id).FirstOrDefaultAsync();
                if (r == null)
                {
                    throw new NotFoundException("Record is not found ", StatusCodes.Status404NotFound);

                }
                if (r.IsReleased == true)
                {
                    throw new ValidationException("This record is released", StatusCodes.Status400BadRequest);
                }
                if (r.IsApproved == true)
                {
                    throw new ValidationException("This record is approved ", StatusCodes.Status400BadRequest);
                }
                if (r.SentToApprove == true)
                {
                    throw new ValidationException("This record is under approving ", StatusCodes.Status400BadRequest);
                }
                // Non-null request values override the stored ones. Fields not listed here, such
                // as OrderNo, Series, StateId and IsReturnOrder, keep their stored values.
                entry = r with
                {
                    Notes = orderDto.CommonReq.Notes ?? r.Notes,
                    RepresintativeId = orderDto.CommonReq.RepresintativeId ?? r.RepresintativeId,
                    SchedualDate = orderDto.CommonReq.SchedualDate ?? r.SchedualDate,
                    OrderDate = orderDto.CommonReq.OrderDate ?? r.OrderDate,
                    Reference = orderDto.CommonReq.Reference ?? r.Reference,
                    Reference2 = orderDto.CommonReq.Reference2 ?? r.Reference2,
                    DeliveryTermsId = orderDto.CommonReq.DeliveryTermsId ?? r.DeliveryTermsId,
                    PaymentTermsId = orderDto.CommonReq.PaymentTermsId ?? r.PaymentTermsId,
                    TargetWarehouseId = orderDto.CommonReq.TargetWarehouseId ?? r.TargetWarehouseId,
                    WarehouseId = orderDto.CommonReq.WarehouseId ?? r.WarehouseId,
                    LocationId = orderDto.CommonReq.LocationId ?? r.LocationId,
                    TargetLocationId = orderDto.CommonReq.TargetLocationId ?? r.TargetLocationId,
                    TermsAndConditions = orderDto.CommonReq.TermsAndConditions ?? r.TermsAndConditions,
                    CustomFields = orderDto.CommonReq.CustomFields ?? r.CustomFields,
                    PaymentTermNumberOfDays = orderDto.CommonReq.PaymentTermNumberOfDays ?? r.PaymentTermNumberOfDays,
                    RepresintativeCode = orderDto.CommonReq.RepresintativeCode ?? r.RepresintativeCode,
                    WarehouseCode = orderDto.CommonReq.WarehouseCode ?? r.WarehouseCode,
                    TargetWarehouseCode = orderDto.CommonReq.TargetWarehouseCode ?? r.TargetWarehouseCode,
                    LocationCode = orderDto.CommonReq.LocationCode ?? r.LocationCode,
                    TargetLocationCode = orderDto.CommonReq.TargetLocationCode ?? r.TargetLocationCode,
                    PaymentTermCode = orderDto.CommonReq.PaymentTermCode ?? r.PaymentTermCode,
                    DeliveryTermCode = orderDto.CommonReq.DeliveryTermCode ?? r.DeliveryTermCode

                };
                // The future-date rule is checked again only when the date actually changes, so an
                // unchanged stored date is accepted.
                if (entry.OrderDate != r.OrderDate)
                {
                    if (entry.OrderDate.Date > DateTime.UtcNow.Date)
                    {
                        throw new ValidationException("You cannot add an order with a future date.", StatusCodes.Status400BadRequest);
                    }
                }
            }
            // if has amount
            if (ordrTypeDetails.HasAmount)
            {
                // With no AmountDetails, the header's money fields stay as they were, and the
                // currency and exchange-rate checks are skipped.
                if (AmountDetails != null)
                {
                    var storedCurrencyId = entry.CurrencyId;
                    entry.CurrencyId = AmountDetails.CurrencyId ?? entry.CurrencyId;
                    entry.CurrencyCode = AmountDetails.CurrencyCode ?? entry.CurrencyCode;
                    entry.SubTotal = AmountDetails.SubTotal ?? entry.SubTotal;
                    entry.TotalAmount = AmountDetails.TotalAmount ?? entry.TotalAmount;
                    // Example: an order date plus 30 payment-term days gives a due date 30 days
                    // later. Null days count as 0.
                    entry.DueDate = entry.OrderDate.Date.AddDays(entry.PaymentTermNumberOfDays ?? 0);

                    // A new exchange rate is accepted on add or when the currency differs. A null
                    // request currency is compared as an empty string, so any stored currency
                    // counts as a change.
                    if (IsAdd || storedCurrencyId != (AmountDetails.CurrencyId ?? ""))
                    {
                        entry.ExchangeRate = AmountDetails.ExchangeRate ?? entry.ExchangeRate;
                    }
                    if (entry.ExchangeRate <= 0)
                    {
                        throw new ValidationException($"Invalid currency exchange rate ({entry.ExchangeRate})", StatusCodes.Status400BadRequest);
                    }
                    if (string.IsNullOrEmpty(entry.CurrencyId))
                    {
                        throw new ValidationException($"Currency is required", StatusCodes.Status400BadRequest);
                    }
                    //discount
                    if (ordrTypeDetails.HasDiscount)
                    {
                        entry.DiscountAsOrderLevel = AmountDetails.DiscountAsOrderLevel ?? entry.DiscountAsOrderLevel;
                        entry.IsPercentageDiscount = AmountDetails.IsPercentageDiscount ?? entry.IsPercentageDiscount;
                        entry.DiscountPercent = entry.IsPercentageDiscount == true ? (AmountDetails.DiscountPercent ?? entry.DiscountPercent) : 0;
                        entry.DiscountTotal = AmountDetails.DiscountTotal ?? entry.DiscountTotal;

                        // Only reached with a positive subtotal. The excess is passed to the
                        // warning service with the key, the current total and discount, and their
                        // sum.
                        if (entry.DiscountTotal > entry.SubTotal && entry.SubTotal > 0)
                        {
                            var msg = "Total of discount is greater than total amount \n Do you want to continue?";
                            this._warningIgnoreService.CanIgnoreWarning(
                                "DiscountGreaterThanAmount"
                                , new string[] { (entry.TotalAmount ?? 0).ToString(), (entry.DiscountTotal ?? 0).ToString() }
                                , ((entry.TotalAmount ?? 0) + (entry.DiscountTotal ?? 0)).ToString(), msg);
                        }
                        entry.DiscountPercent = entry.IsPercentageDiscount == true ? entry.DiscountPercent : 0;
                    }
                    else
                    {
                        // Types without discounts are stored as an order-level percentage discount
                        // of zero, so every discount field reads as none.
                        entry.DiscountAsOrderLevel = true;
                        entry.IsPercentageDiscount = true;
                        entry.DiscountPercent = 0;
                        entry.DiscountTotal = 0;
                    }
                    //tax
                    if(ordrTypeDetails.HasTax)
                    {
                        // Tax-capable types take the inclusive flag and tax total from the request
                        // when they are given, and keep the stored values otherwise.
                        entry.IsInclusiveTax = AmountDetails.IsInclusiveTax ?? entry.IsInclusiveTax;
                        entry.TaxTotal = AmountDetails.TaxTotal ?? entry.TaxTotal;
                    }
                    else
                    {
                        entry.IsInclusiveTax = false;
                        entry.TaxTotal = 0;
                    }
                }
            }
            else
            {
                // Types without amounts have all header money and discount fields reset, whatever
                // the request sent.
                entry.TotalAmount = 0;
                entry.SubTotal = 0;
                entry.DueDate = null;
                entry.DiscountAsOrderLevel = false;
                entry.IsPercentageDiscount = false;
                entry.DiscountPercent = 0;
                entry.DiscountTotal = 0;
                entry.IsInclusiveTax = false;
                entry.TaxTotal = 0;
            }

            if (ordrTypeDetails.HasRecurrsion)
            {
                if (RecursionDetails != null)
                {
                    DateTime? startRecursionDate = null;
                    // The end date comes from the request, then the stored value, and otherwise
                    // DateTime.MaxValue, meaning it has no end.
                    var endReccursionDate = RecursionDetails.EndRecurring ?? (entry.EndRecurring ?? DateTime.MaxValue);
                    if (RecursionDetails.IsRecurring ?? entry.IsRecurring ?? false)
                    {
                        // A requested start is used only if it falls after the order date.
                        // Otherwise the stored start, or the order date itself, applies. For
                        // example, a start earlier than the order date is replaced by the order
                        // date when none is stored.
                        if (RecursionDetails.StartRecurring != null && RecursionDetails.StartRecurring > (orderEditDto.OrderDate ?? entry.OrderDate))
                        {
                            startRecursionDate = RecursionDetails.StartRecurring;
                        }
                        else
                        {
                            startRecursionDate = entry.StartRecurring ?? (orderEditDto.OrderDate ?? entry.OrderDate);
                        }
                        // Only a requested end date is compared with the start. A stored end date
                        // is reused without this check.
                        if (RecursionDetails.EndRecurring != null)
                        {
                            if (startRecursionDate > RecursionDetails.EndRecurring)
                            {
                                throw new ValidationException("Invalid endRecurring Date", StatusCodes.Status400BadRequest);
                            }
                        }
                        entry.StartRecurring = startRecursionDate;
                        entry.EndRecurring = endReccursionDate;
                    }
                    // The recurring flag resolves through request, stored value and false, in that
                    // order, even when recurrence is being turned off.
                    entry.IsRecurring = RecursionDetails.IsRecurring ?? entry.IsRecurring ?? false;
                }
            }
            else
            {
                // Types without recurrence have every recurrence field cleared.
                entry.RecurringProfileId = null;
                entry.EndRecurring = null;
                entry.StartRecurring = null;
                entry.IsRecurring = false;
            }
            // if can return
            if (ordrTypeDetails.CanReturn)
            {
                if (ReturnDetails != null)
                {
                    // Whether an order is a return is fixed when it is created. On edit, the
                    // stored flag is kept and only the reason and references can change.
                    if (IsAdd)
                    {
                        entry.IsReturnOrder = ReturnDetails.IsReturnOrder == true ? true : false;
                    }
                    if (entry.IsReturnOrder == true)
                    {
                        entry.ReturnReason = ReturnDetails.ReturnReason ?? entry.ReturnReason;
                        entry.ReturnReference = ReturnDetails.ReturnReference ?? entry.ReturnReference;
                        entry.ReturnReferenceId = ReturnDetails.ReturnReferenceId ?? entry.ReturnReferenceId;
                        // The referenced order must exist and must not itself be a return. Its
                        // FullNo and Id then replace whatever reference text the request carried.
                        if (entry.ReturnReferenceId != null)
                        {
                            var referenced = await _context.Set<TOrder>().Where(f => f.Id == entry.ReturnReferenceId.Value).FirstOrDefaultAsync();
                            if (referenced == null)
                            {
                                throw new ValidationException($"Invalid return reference order", StatusCodes.Status400BadRequest);
                            }
                            if (referenced.IsReturnOrder == true)
                            {
                                throw new ValidationException($"return reference order is return order", StatusCodes.Status400BadRequest);
                            }
                            entry.ReturnReference = referenced.FullNo;
                            entry.ReturnReferenceId = referenced.Id;
                        }
                    }
                }
            }
            else
            {
                // Types that cannot return reject a return request outright and clear the return
                // reason and reference fields.
                if (ReturnDetails != null)
                {
                    if (ReturnDetails.IsReturnOrder == true)
                    {
                        throw new ValidationException("this type of order does not support returning ", StatusCodes.Status400BadRequest);
                    }
                }
                entry.ReturnReason = null;
                entry.ReturnReference = null;
                entry.ReturnReferenceId = null;
            }

            //validate Incoming data
            //Target warehouse
            if (ordrTypeDetails.TargetWarehouseRequired)
            {
                if (entry.TargetWarehouseId == null)
                {
                    throw new ValidationException($"Target warehouse is required", StatusCodes.Status400BadRequest);
                }
            }
            // TermsRequired defaults to true in GetOrdrTypeDetails, so types that do not clear it
            // need both term ids. Negative payment days are clamped to 0 before the due date is
            // recalculated.
            if (ordrTypeDetails.TermsRequired)
            {
                if (string.IsNullOrEmpty(entry.DeliveryTermsId) || string.IsNullOrEmpty(entry.PaymentTermsId))
                {
                    throw new ValidationException("PaymentTerms and deliveryTerms are required ", StatusCodes.Status400BadRequest);
                }
                if (entry.PaymentTermNumberOfDays < 0)
                {
                    entry.PaymentTermNumberOfDays = 0;
                }
                if (ordrTypeDetails.HasAmount)
                {
                    entry.DueDate = entry.OrderDate.Date.AddDays(entry.PaymentTermNumberOfDays ?? 0);
                }
            }

            // Header checks all finish before any line is touched, so an invalid header fails
            // without staging line changes.
            await setDynamicFieldsV2<TOrder>(entry, IsAdd, orderDto.SpecificFields); //should be set before validation
            entry.Validate(ordrTypeDetails);
            await validateModelPropAttributes<TOrder>(entry, IsAdd);

            // Item1 is the header, and Item2 is the combined line list, or null when the request
            // had no items or deletions.
            var result = await handleItems<TOrder, TItem>(entry, orderDto.Items, orderDto.DeletedItemIds, ordrTypeDetails, orderType);
            var ret = _mapper.Map<CustomSharedOrderHeaderWithAmountResult<TOrder>>(result.Item1);
            // Amount, return and recurrence sections are filled only for types that support them.
            // Return and recurrence are null otherwise, while AmountDetails is simply left unset.
            if (ordrTypeDetails.HasAmount)
            {
                ret.AmountDetails = (_mapper.Map<CustomSharedOrderAmountResult>(result.Item1));
            }
            ret.StateRes = _mapper.Map<OrderStateResultDto<TOrder>>(result.Item1);
            ret.ReturnDetails = ordrTypeDetails.CanReturn ?
                _mapper.Map<CustomSharedOrderReturnResult>(result.Item1) : null;
            ret.RecursionDetails = ordrTypeDetails.HasRecurrsion ?
                _mapper.Map<CustomSharedOrderRecurrsionResult>(result.Item1) : null;
             var itemsResult = new List<CustomSharedOrderLineWithAmountResult>();
            // A null line list produces an empty itemsResult, not an error.
            result.Item2?.ToList().ForEach(r =>
            {
                var item = _mapper.Map<CustomSharedOrderLineWithAmountResult>(r);
                // Lines of types without amounts get an empty amount object rather than null.
                item.AmountDetails = ordrTypeDetails.HasAmount ?
                            _mapper.Map<CustomSharedOrderLineAmountResult>(r) : new CustomSharedOrderLineAmountResult();
                itemsResult.Add(item);
            });
            return new saveCommonOrderResultDto<TOrder, TItem>(result.Item1, result.Item2, ret, itemsResult);
        }

        /// <summary>
        /// Returns the header's discount percent when percentage discounts are on and positive.
        /// Otherwise, for a positive fixed DiscountTotal, it returns 1.0 minus
        /// getPercent(|SubTotal|, |DiscountTotal|) / 100. With neither, it returns 0.
        /// </summary>
        private double getOrderDiscountPercent<TOrder>(TOrder entry) where TOrder : OrderWithAmountHeaderBase
        {
            double OnePrcnt = 0;
            if (entry.IsPercentageDiscount == true && entry.DiscountPercent > 0)
            {
                OnePrcnt = (double)entry.DiscountPercent;
            }
            else
            if (entry.DiscountTotal > 0)
            {
                OnePrcnt = 1.0 - (CustomSharedLibExtensions.getPercent((double)Math.Abs(entry.SubTotal ?? 0), Math.Abs((double)(entry.DiscountTotal ?? 0))) / 100.0);
            }
            return OnePrcnt;
        }

        /// <summary>
        /// Delegates all specific-field handling for the record to the shared specific-fields
        /// service. Callers run it before Validate so the entity sees those fields.
        /// </summary>
        public async Task setDynamicFieldsV2<TEntity>(TEntity record, bool isAdd, Dictionary<string, string> requestFields = null)
              where TEntity : class
        {
            await _commonOrderSpecificFields.validateRecordSpecificFields<TEntity>(record, isAdd, requestFields);
        }
        /// <summary>
        /// Checks each property marked with CustomModelFieldAttribute that is not a specific field.
        /// First, when RequiredWhen is set and its condition holds, the value must be present.
        /// Then, when the Add or Edit condition holds and SourceDocCode is set, the value must
        /// appear in that document's lookup. The first failure throws 400.
        /// </summary>
        public async Task validateModelPropAttributes<TEntity>(TEntity record, bool isAdd)
               where TEntity : class
        {
            var modelInfo = typeof(TEntity).GetDeclaredPropertiesWithAttribute<CustomModelFieldAttribute>();

            if (modelInfo != null && modelInfo.Count > 0)
                foreach (var field in modelInfo)
                {
                    if (!field.Item2.IsSpecificField)
                    {
                        var fieldValue = field.Item1.GetValue(record);
                        if (!string.IsNullOrEmpty(field.Item2.RequiredWhen))
                        {
                            if (record.isValidFieldCond(field.Item2.RequiredWhen))
                            {
                                // Null or an empty string counts as missing. A non-string value
                                // such as 0 counts as present, because its text is "0".
                                if (fieldValue == null || string.IsNullOrEmpty(fieldValue.ToString()))
                                {
                                    throw new ValidationException($"Field ({field.Item1.Name}) is required", StatusCodes.Status400BadRequest);
                                }
                            }
                        }
                        if (record.isValidFieldCond(isAdd ? field.Item2.Add : field.Item2.Edit))
                        {
                            if (!string.IsNullOrEmpty(field.Item2.SourceDocCode) && fieldValue != null)
                            {
                                // One lookup per field, sending only this value. The match on Id
                                // ignores case, so "ab" matches "AB".
                                var res = await _customEntityLookup.GetCustomLookupByDocCode(field.Item2.SourceDocCode, _logger, new List<string> { fieldValue.ToString() });
                                if (res == null || !res.Items.Where(f => f.Id.Equals(fieldValue.ToString(), StringComparison.InvariantCultureIgnoreCase)).Any())
                                {
                                    throw new ValidationException($"Field ({field.Item1.Name}) is invalid value", StatusCodes.Status400BadRequest);
                                }
                            }
                        }
                    }
                }
        }

        /// <summary>
        /// Builds x =&gt; (object)x.propertyName. The conversion boxes value types, so one selector
        /// type fits any property. An unknown name makes PropertyOrField throw ArgumentException.
        /// </summary>
        static Expression<Func<T, object>> CreateSelector<T>(string propertyName)
        {
            ParameterExpression param = Expression.Parameter(typeof(T), "x");

            var member = Expression.PropertyOrField(param, propertyName);
            return Expression.Lambda<Func<T, object>>(Expression.Convert(member, typeof(object)), param);
        }
        /// <summary>
        /// Returns one more than the largest selected value, taken over the entities tracked
        /// locally and the rows in the database that match cond. Entities added but not yet saved
        /// are counted through Local. The selector defaults to LineNo. Example: a database maximum
        /// of 3 with a tracked 4 gives 5. With no rows at all, the result is 1.
        /// </summary>
        public async Task<long> GetCurrentLineNoAsync<T>(Expression<Func<T, bool>> cond = null,
                Expression<Func<T, object>> selector = null
                ) where T : class
        {
            long FromLocal = 0;
            var query = this._context.Set<T>().AsQueryable();
            if (cond != null)
            {
                query = query.Where(cond);
            }
            if (selector == null)
            {
                selector = CreateSelector<T>("LineNo");
            }
            // The local filter uses a compiled copy of cond, so it runs in memory over tracked
            // entities instead of being translated to SQL.
            var res = this._context.Set<T>().Local.AsQueryable().Where(cond != null ? cond.Compile() : (_) => true)
                                    .Select(selector.Compile());
            // Convert.ToInt64 turns a null value into 0, and DefaultIfEmpty(0) keeps Max from
            // throwing on an empty sequence.
            FromLocal = res.Select(val => Convert.ToInt64(val))
                .DefaultIfEmpty(0)
                .Max();
            // All matching values are fetched, and the maximum is taken in memory after
            // conversion.
            var FromDb = (await query.Select(selector).ToListAsync())
                .Select(val => Convert.ToInt64(val))
                .DefaultIfEmpty(0)
                .Max();
            return
                Math.Max(
                    FromLocal
                    , FromDb
                    ) + 1;
        }
        /// <summary>
        /// Reads a property by name through reflection and returns its text. It gives "0" when the
        /// property does not exist or its value is null.
        /// </summary>
        private string GetProperty<T>(T entity, string propName)
        {
            var prop = entity.GetType().GetProperty(propName);
            if (prop == null)
            {
                return "0";
            }
            return (prop.GetValue(entity) ?? 0)?.ToString();
        }

        /// <summary>
        /// Builds the rule flags for an order type. TermsRequired starts as true, each case sets
        /// its own flags, and anything a case leaves unset keeps the OrdrTypeDetails default. A
        /// type with no case gets only TermsRequired. SaveValidate, handleItems and SaveItems read
        /// these flags to decide which checks and fields apply.
        /// </summary>
        public OrdrTypeDetails GetOrdrTypeDetails(Enums.EnumOrderMovementTypes orderType)
        {
            var ret = new OrdrTypeDetails();
            ret.TermsRequired = true;
            switch (orderType)
            {
                // Amounts without discount or tax, with prices, series and schedule dates
                // required.
                case Enums.EnumOrderMovementTypes.PI:
                    {
                        ret.HasAmount = true;
                        ret.HasDiscount = false;
                        ret.HasTax = false;
                        ret.CanReturn = false;
                        ret.ItemPriceRequired = true;
                        ret.SeriesIsRequired = true;
                        ret.SchedualDateIsRequired = true;
                        ret.TermsRequired = true;
                    }
                    break;
                // Amounts with discount and tax, and returns allowed. The source is PI, but it is
                // not required.
                case Enums.EnumOrderMovementTypes.PO:
                    {
                        ret.HasAmount = true;
                        ret.HasDiscount = true;
                        ret.HasTax = true;
                        ret.ItemPriceRequired = true;
                        ret.CanReturn = true;
                        ret.SeriesIsRequired = true;
                        ret.SourceOrder = Enums.EnumOrderMovementTypes.PI;
                        ret.SourceOrderIsRequired = false;
                    }
                    break;
                case Enums.EnumOrderMovementTypes.ReturnPO:
                    {
                        ret.HasAmount = true;
                        ret.HasDiscount = true;
                        ret.HasTax = true;
                        ret.ItemPriceRequired = true;
                        ret.CanReturn = true;
                        ret.SeriesIsRequired = true;
                    }
                    break;
                // Like PO in its amount and return flags, with SQ as an optional source order.
                case Enums.EnumOrderMovementTypes.SO:
                    {
                        ret.HasAmount = true;
                        ret.HasDiscount = true;
                        ret.HasTax = true;
                        ret.CanReturn = true;
                        ret.ItemPriceRequired = true;
                        ret.SeriesIsRequired = true;
                        ret.SourceOrder = Enums.EnumOrderMovementTypes.SQ;
                        ret.SourceOrderIsRequired = false;
                    }
                    break;
                case Enums.EnumOrderMovementTypes.ReturnSO:
                    {
                        ret.HasAmount = true;
                        ret.HasDiscount = true;
                        ret.HasTax = true;
                        ret.CanReturn = true;
                        ret.ItemPriceRequired = true;
                        ret.SeriesIsRequired = true;
                    }
                    break;
                // No returns and no zero or negative quantities, with a schedule date required.
                // Several flags are set twice here, with the same values.
                case Enums.EnumOrderMovementTypes.SQ:
                    {
                        ret.HasAmount = true;
                        ret.HasDiscount = true;
                        ret.HasTax = true;
                        ret.CanReturn = false;
                        ret.ItemPriceRequired = true;
                        ret.SeriesIsRequired = true;
                        ret.AllowNegativeQty = false;
                        ret.AllowZeroQty = false;
                        ret.DepartmentIsRequired = false;
                        ret.HasRecurrsion = false;
                        ret.ItemPriceRequired = true;
                        ret.SeriesIsRequired = true;
                        ret.SchedualDateIsRequired = true;
                    }
                    break;
                // Amounts are allowed but prices are not required, and terms and warehouse are not
                // required either.
                case Enums.EnumOrderMovementTypes.PR:
                    {
                        ret.HasAmount = true;
                        ret.HasDiscount = false;
                        ret.HasTax = false;
                        ret.CanReturn = false;
                        ret.SeriesIsRequired = true;
                        ret.ItemCostIsRequired = false;
                        ret.ItemPriceRequired = false;
                        ret.TermsRequired = false;
                        ret.WarehouseIsRequired = false;
                        ret.ValidateWarehouseLocation = false;
                    }
                    break;
                // Only batch-and-location validation is switched on. Every other flag keeps its
                // default apart from TermsRequired.
                case Enums.EnumOrderMovementTypes.GR:
                    {
                        ret.ValidateBatchAndLocation = true;
                    }
                    break;
                case Enums.EnumOrderMovementTypes.GD:
                    {
                        ret.ValidateBatchAndLocation = true;
                    }
                    break;
                // Needs source and target warehouses, carries no amounts or terms, and rejects
                // zero and negative quantities.
                case Enums.EnumOrderMovementTypes.IT:
                    {
                        ret.CanReturn = false;
                        ret.TargetWarehouseRequired = true;
                        ret.WarehouseIsRequired = true;
                        ret.ValidateWarehouseLocation = true;
                        ret.AllowNegativeQty = false;
                        ret.SeriesIsRequired = false;
                        ret.HasAmount = false;
                        ret.HasDiscount = false;
                        ret.HasTax = false;
                        ret.TermsRequired = false;
                        ret.BatchWithItemLine = true;
                        ret.BuildEntriesWhenApprove = true;
                        ret.AllowZeroQty = false;
                        ret.ValidateBatchAndLocation = true;
                        ret.MustQtyPositiveInResponse = true;
                    }
                    break;

                // The only warehouse-bound type here that allows negative quantities, for
                // adjustments in both directions.
                case Enums.EnumOrderMovementTypes.IA:
                    {
                        ret.WarehouseIsRequired = true;
                        ret.HasAmount = false;
                        ret.HasDiscount = false;
                        ret.HasTax = false;
                        ret.CanReturn = false;
                        ret.SeriesIsRequired = false;
                        ret.AllowNegativeQty = true;
                        ret.TermsRequired = false;
                        ret.BuildEntriesWhenApprove = true;
                        ret.AllowZeroQty = false;
                        ret.ValidateBatchAndLocation = true;
                        ret.BatchWithItemLine = true;
                    }
                    break;

                // Adding, updating and deleting are all switched off for this type, while schedule
                // dates and terms are required.
                case Enums.EnumOrderMovementTypes.MR:
                    {
                        ret.CanAdd = false;
                        ret.CanUpdate = false;
                        ret.CanDelete = false;
                        ret.WarehouseIsRequired = true;
                        ret.ValidateWarehouseLocation = false;
                        ret.AllowNegativeQty = false;
                        ret.SeriesIsRequired = true;
                        ret.HasAmount = false;
                        ret.HasDiscount = false;
                        ret.HasTax = false;
                        ret.TermsRequired = true;
                        ret.BatchWithItemLine = false;
                        ret.BuildEntriesWhenApprove = false;
                        ret.AllowZeroQty = false;
                        ret.ValidateBatchAndLocation = false;
                        ret.CanReturn = true;
                        ret.DepartmentIsRequired = false;
                        ret.JustificationIsRequired = false;
                        ret.RequireDepartmentInItems = false;
                        ret.SchedualDateIsRequired = true;
                    }
                    break;
                // MR is its required source order, and negative quantities are allowed.
                case Enums.EnumOrderMovementTypes.MRP:
                    {
                        ret.ValidateWarehouseLocation = false;
                        ret.AllowNegativeQty = true;
                        ret.SeriesIsRequired = false;
                        ret.HasAmount = false;
                        ret.HasDiscount = false;
                        ret.HasTax = false;
                        ret.TermsRequired = false;
                        ret.BatchWithItemLine = false;
                        ret.BuildEntriesWhenApprove = true;
                        ret.AllowZeroQty = false;
                        ret.ValidateBatchAndLocation = true;
                        ret.CanReturn = false;
                        ret.SourceOrder = Enums.EnumOrderMovementTypes.MR;
                        ret.TargetWarehouseRequired = false;
                        ret.WarehouseIsRequired = false;
                        ret.SourceOrderIsRequired = true;
                    }
                    break;
                // The only type that allows zero quantities. Demand and order quantities are both
                // required on items.
                case Enums.EnumOrderMovementTypes.CC: {
                        ret.WarehouseIsRequired =true;
                        ret.ValidateWarehouseLocation = true;
                        ret.AllowNegativeQty = false;
                        ret.SeriesIsRequired = false;
                        ret.HasAmount = false;
                        ret.HasDiscount = false;
                        ret.HasTax = false;
                        ret.TermsRequired = false;
                        ret.BatchWithItemLine =true;
                        ret.BuildEntriesWhenApprove = false;
                        ret.AllowZeroQty = true;
                        ret.ValidateBatchAndLocation =true;
                        ret.ItemDemandQtyIsRequired = true;
                        ret.ItemOrderQtyIsRequired = true;
                    }
                    break;
                // Department and justification are required both on the header and, through
                // RequireDepartmentInItems, on the lines.
                case Enums.EnumOrderMovementTypes.CR:
                    {
                        ret.WarehouseIsRequired = true;
                        ret.ValidateWarehouseLocation = false;
                        ret.AllowNegativeQty = false;
                        ret.SeriesIsRequired = false;
                        ret.HasAmount = false;
                        ret.HasDiscount = false;
                        ret.HasTax = false;
                        ret.TermsRequired = false;
                        ret.BatchWithItemLine = true;
                        ret.BuildEntriesWhenApprove = false;
                        ret.AllowZeroQty = false;
                        ret.ValidateBatchAndLocation = false;
                        ret.CanReturn = true;
                        ret.DepartmentIsRequired = true;
                        ret.JustificationIsRequired = true;
                        ret.RequireDepartmentInItems = true;
                    }
                    break;
                // CR is its required source order. Negative quantities are allowed, and
                // MustQtyPositiveInResponse is set.
                case Enums.EnumOrderMovementTypes.CRP:
                    {
                        ret.WarehouseIsRequired = true;
                        ret.ValidateWarehouseLocation = true;
                        ret.AllowNegativeQty = true;
                        ret.SeriesIsRequired = false;
                        ret.HasAmount = false;
                        ret.HasDiscount = false;
                        ret.HasTax = false;
                        ret.TermsRequired = false;
                        ret.BatchWithItemLine = true;
                        ret.BuildEntriesWhenApprove = true;
                        ret.AllowZeroQty = false;
                        ret.ValidateBatchAndLocation = true;
                        ret.CanReturn = false;
                        ret.SourceOrder = Enums.EnumOrderMovementTypes.CR;
                        ret.SourceOrderIsRequired = true;
                        ret.MustQtyPositiveInResponse = true;
                    }
                    break;
                // IT is its required source order, and unlike IT, no target warehouse is required.
                case Enums.EnumOrderMovementTypes.ITR:
                    {
                        ret.CanReturn = false;
                        ret.TargetWarehouseRequired = false;
                        ret.WarehouseIsRequired = true;
                        ret.ValidateWarehouseLocation = true;
                        ret.AllowNegativeQty = false;
                        ret.SeriesIsRequired = false;
                        ret.HasAmount = false;
                        ret.HasDiscount = false;
                        ret.HasTax = false;
                        ret.TermsRequired = false;
                        ret.BatchWithItemLine = true;
                        ret.BuildEntriesWhenApprove = true; 
                        ret.AllowZeroQty = false;
                        ret.ValidateBatchAndLocation = true;
                        ret.MustQtyPositiveInResponse = true;
                        ret.SourceOrder = Enums.EnumOrderMovementTypes.IT;
                        ret.SourceOrderIsRequired = true;
                    }
                    break;
                // Unknown types fall through with only TermsRequired set.
                default:
                    break;
            }
            return ret;
        }


        #endregion

    }
}
