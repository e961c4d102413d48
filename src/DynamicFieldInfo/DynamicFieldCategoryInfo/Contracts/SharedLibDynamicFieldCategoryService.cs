/*
 * Creates, updates, deletes and queries dynamic field categories through the shared IDbContext.
 * The write methods check for duplicates and then stage an insert, a value update or a removal on
 * the context, but nothing here saves, so persisting is left to the caller. The read methods match
 * rows by a list of ids or by exact category name and apply the request's filters and orders. With
 * isLookup set, they also merge in the categories whose DocumentId is 0. IMapper turns entities
 * into result DTOs, and every rejection is a ValidationException carrying status 400.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.AddingDynamicFieldCategory.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.UpdatingDynamicFieldCategory.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Models;
using CustomSharedLib.DynamicFieldInfo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Mapster;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Transactions;
using BuildingBlocks.ServiceContracts.EfHelpers;
using App.Grpc.Protobuf.Common.v1.DTO;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts
{
    /// <summary>
    /// Declared as a record, so two instances compare equal when their three injected fields are
    /// equal, not by reference.
    /// </summary>
    public record SharedLibDynamicFieldCategoryService : ISharedLibDynamicFieldCategoryService
    {
        private readonly IDbContext _context;
        private readonly IMapper _mapper;
        private readonly ILogger<SharedLibDynamicFieldCategoryService> _logger;
        public SharedLibDynamicFieldCategoryService(IDbContext context, IMapper mapper, ILogger<SharedLibDynamicFieldCategoryService> logger)
        {
            _context = context;
            _mapper = mapper;
            _logger = logger;
        }

        /// <summary>
        /// Rejects the request when any stored category already has the same Id or the same
        /// CategoryName. The name check spans all documents, not just record.DocumentId.
        /// </summary>
        public async Task<DynamicFieldCategories?> AddDynamicFieldCategory(AddDynamicFieldCategory record, CancellationToken cancellationToken)
        {
            // Validate GuardClauses 
            Guard.Against.Null(record, nameof(AddDynamicFieldCategory));

            //Check Existing
            var exist = await _context.Set<DynamicFieldCategories>().AsNoTracking()
                                    .Where(f => f.Id == record.Id || f.CategoryName == record.CategoryName)
                                    .FirstOrDefaultAsync();
            if (exist != null)
            {
                throw new BuildingBlocks.Exceptions.ValidationException("Repeated Category", StatusCodes.Status400BadRequest);
            }

            // A positive SortNo must be unused within the same document. Zero or a negative value
            // means the next free number is assigned instead.
            var sortNo = record.SortNo;
            if (record.SortNo > 0)
            {
                var existSortNo = _context.Set<DynamicFieldCategories>().AsNoTracking()
                                         .Where(f => f.SortNo == record.SortNo && f.DocumentId == record.DocumentId).FirstOrDefault();
                if (existSortNo != null)
                {
                    throw new BuildingBlocks.Exceptions.ValidationException("SortNo is Exists", StatusCodes.Status400BadRequest);
                }
            }
            else
            {
                // Takes the document's highest SortNo plus one; for existing sorts 1, 2 and 5 the
                // new category gets 6, and a document with no categories starts at 1.
                sortNo = (_context.Set<DynamicFieldCategories>().Where(f => f.DocumentId == record.DocumentId).Any()
                             ? _context.Set<DynamicFieldCategories>().AsNoTracking().Where(f => f.DocumentId == record.DocumentId).Max(f => f.SortNo)
                             : 0) + 1;
            }

            var saveObj = new DynamicFieldCategories()
            {
                Id = record.Id,
                DocumentId = record.DocumentId,
                CategoryName = record.CategoryName,
                IsEnabled = record.IsEnabled,
                SortNo = sortNo
            };
            // Add only marks the entity as Added on the context; the returned Entity is the same
            // object that was built above.
            return _context.Set<DynamicFieldCategories>().Add(saveObj).Entity;
        }

        /// <summary>
        /// Applies a partial update: each null field on the request keeps the stored value.
        /// </summary>
        public async Task<DynamicFieldCategories?> UpdateDynamicFieldCategory(UpdateDynamicFieldCategory record, CancellationToken cancellationToken)
        {
            Guard.Against.Null(record, nameof(UpdateDynamicFieldCategory));
            //Check Existing
            var exists = _context.Set<DynamicFieldCategories>().Where(f => f.Id == record.Id).FirstOrDefault();
            if (exists == null)
            {
                throw new BuildingBlocks.Exceptions.ValidationException("Record is not found ", StatusCodes.Status400BadRequest);
            }

            // The with expression builds a separate copy, so exists keeps its original values for
            // the change checks below. For example, a null CategoryName copies the stored name,
            // and the name check is then skipped.
            var entryObj = exists with
            {
                Id = record.Id,
                CategoryName = record.CategoryName ?? exists.CategoryName,
                IsEnabled = record.IsEnabled ?? exists.IsEnabled,
                SortNo = record.SortNo ?? exists.SortNo,
            };

            // Names must be unique across all categories, excluding this one. The check runs only
            // when the name actually changes.
            if (exists.CategoryName != entryObj.CategoryName)
            {
                var existCategory = await _context.Set<DynamicFieldCategories>()
                                       .Where(f => f.CategoryName == entryObj.CategoryName && f.Id != entryObj.Id)
                                       .AnyAsync();
                if (existCategory)
                {
                    throw new BuildingBlocks.Exceptions.ValidationException("CategoryName is unavailable ", StatusCodes.Status400BadRequest);
                }
            }

            // A sort number only has to be free within the category's own DocumentId, again
            // excluding this row.
            if (exists.SortNo != entryObj.SortNo)
            {
                var existSortNo = await _context.Set<DynamicFieldCategories>()
                                    .Where(f => f.SortNo == entryObj.SortNo && f.DocumentId == exists.DocumentId && f.Id != entryObj.Id)
                                    .AnyAsync();
                if (existSortNo)
                {
                    throw new BuildingBlocks.Exceptions.ValidationException("SortNo is unavailable ", StatusCodes.Status400BadRequest);
                }
            }

            // Copies the edited values onto the tracked entity so the context marks the differing
            // properties as modified. The method returns the detached copy, not the tracked
            // instance.
            _context.Set<DynamicFieldCategories>().Entry(exists).CurrentValues.SetValues(entryObj);

            return entryObj;
        }

        /// <summary>
        /// Deletion is refused while any DynamicFields row still points to this category; otherwise
        /// the row is only marked for removal.
        /// </summary>
        public async Task<bool> DeleteDynamicFieldCategory(Guid recordId, CancellationToken cancellationToken)
        {
            Guard.Against.Null(recordId, nameof(DeleteDynamicFieldCategory));
            //Check Existing
            var exists = _context.Set<DynamicFieldCategories>().Where(f => f.Id == recordId).FirstOrDefault();
            if (exists == null)
            {
                throw new BuildingBlocks.Exceptions.ValidationException("Record is not found ", StatusCodes.Status400BadRequest);
            }

            if (await _context.Set<DynamicFields>().AsNoTracking().Where(f => f.DynamicFieldCategoryId == recordId).AnyAsync())
            {
                throw new BuildingBlocks.Exceptions.ValidationException("This Record has related Dynamic Fields", StatusCodes.Status400BadRequest);
            }

            _context.Set<DynamicFieldCategories>().Remove(exists);
            // The failure paths throw, so a call that returns always yields true.
            return true;
        }

        /// <summary>
        /// A missing id raises a ValidationException instead of returning null.
        /// </summary>
        public async Task<DynamicFieldCategoryResult?> GetByIdDynamicFieldCategory(Guid Id)
        {
            var category = await _context.Set<DynamicFieldCategories>().Where(x => x.Id == Id).FirstOrDefaultAsync();
            if (category is null)
            {
                throw new BuildingBlocks.Exceptions.ValidationException("Record is not found", StatusCodes.Status400BadRequest);
            }
            return _mapper.Map<DynamicFieldCategoryResult>(category);
        }

        public async Task<GetPageDynamicFieldCategoriesResult?> GetPageDynamicFieldCategories(CommonGetPageReqDto grpcReq
                                                                                                , List<string> Ids, string search = "", bool isLookup = false)
        {

            // A null request gives page size 0 and page index 0. Any index below 1 is treated as
            // page 1.
            var pageSize = grpcReq?.PageSize ?? 0;
            var pageIndex = grpcReq?.PageIndex ?? 0;
            pageIndex = pageIndex > 0 ? pageIndex : 1;

            // A non-null Ids list takes precedence and search is then ignored; an empty list
            // matches nothing. With null Ids and an empty search every row passes. The filtered
            // set is loaded into memory and paged afterwards.
            var query = await _context.Set<DynamicFieldCategories>()
                .Where(x => Ids != null ? Ids.Contains(x.Id.ToString()) : string.IsNullOrEmpty(search) || x.CategoryName == search)
                .ApplyFilters(grpcReq?.FiltersV3)
                .ApplyFilters(grpcReq?.Filters??new(), _logger)
                .ApplyOrders(grpcReq?.Orders ?? new(), _logger)
                .ToListAsync();

            // Lookup mode adds the categories with DocumentId 0, which are shown alongside every
            // document's own categories.
            if (isLookup)
            {
                var commonData = await _context.Set<DynamicFieldCategories>().Where(f => f.DocumentId == 0).ToListAsync();
                // DistinctBy compares Ids, so a shared category already returned by the filter
                // appears only once.
                query = query.Concat(_mapper.Map<List<DynamicFieldCategories>>(commonData))
                             .DistinctBy(c => c.Id)
                             .ToList();
            }

            var totalItems = query.Count();
            // Without a page size (0, or -1 for all records) the page holds every item.
            if (pageSize <= 0) pageSize = Math.Max(totalItems, 1);
            // With 23 items, page size 10 and page index 3, this skips 20 items and takes the last
            // 3. An index past the end yields an empty page.
            var data = query.Skip((pageIndex - 1) * pageSize)
                            .Take(pageSize)
                            .ToList();

            var categories = data.Select(f => _mapper.Map<DynamicFieldCategoryResult>(f)).ToList();

            // Uses decimal division so the ceiling is not lost to integer truncation: 23 / 10
            // gives 2.3, which rounds up to 3 total pages.
            var totalPages = (decimal)totalItems / pageSize;

            return new GetPageDynamicFieldCategoriesResult(categories,
                         new CommonPageInfoResDto { PageSize = pageSize, PageIndex = pageIndex, TotalItems = totalItems, TotalPages = (int)Math.Ceiling(totalPages) });
        }

        /// <summary>
        /// Uses the same id-or-search filter, request filters and orders as the paged query, but
        /// returns every matching entity unmapped and unpaged.
        /// </summary>
        public async Task<List<DynamicFieldCategories>?> GetAllDynamicFieldCategories(CommonGetAllReqDto grpcReq
                                                                                                , List<string> Ids, string search = "", bool isLookup = false)
        {
            var query = await _context.Set<DynamicFieldCategories>()
                                        .Where(x => Ids != null ? Ids.Contains(x.Id.ToString()) : string.IsNullOrEmpty(search) || x.CategoryName == search)
                                        .ApplyFilters(grpcReq?.FiltersV3)
                                        .ApplyFilters(grpcReq?.Filters ?? new(), _logger)
                                        .ApplyOrders(grpcReq?.Orders ?? new(), _logger)
                                        .ToListAsync();
            var categories = query.ToList();
            if (isLookup)
            {
                var commonData = await _context.Set<DynamicFieldCategories>().Where(f => f.DocumentId == 0).ToListAsync();
                // DistinctBy on Id keeps the first occurrence, so a DocumentId 0 category already
                // returned by the filter appears only once.
                categories = categories.Concat(_mapper.Map<List<DynamicFieldCategories>>(commonData)).DistinctBy(c => c.Id).ToList();
            }

            return categories;
        }
    }
}
