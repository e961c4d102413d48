/*
 * Manages dynamic field definitions, their list options and the values stored per record, all
 * through the shared EF Core context. AddDynamicField and UpdateDynamicField check the category,
 * duplicates, sort numbers and lookup settings before staging the field. For list datatypes whose
 * options are entered by hand, they then pass the options to handleDetails. handleDetails sorts
 * the options into added, updated and deleted sets and hands the first two to AddNewItems and
 * UpdateItems. No method here calls SaveChanges; each only adds, modifies or removes entities on
 * the context, so persisting them is left to whoever saves it. The read methods map entities to
 * result objects and order them by category sort number, then field sort number.
 */
using Exceptions = BuildingBlocks.Exceptions;
using BuildingBlocks.EFCore;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Models;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.UpdatingDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.Models;
using Microsoft.EntityFrameworkCore;
using BuildingBlocks.ServiceContracts.EfHelpers;
using MapsterMapper;
using BuildingBlocks.ServiceContracts;
using CustomSharedLib.Extensions;
using BuildingBlocks.Exceptions;
using App.Grpc.Protobuf.Common.v1.DTO;
using Microsoft.Extensions.Logging;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using Ardalis.GuardClauses;
using Google.Protobuf.Collections;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts
{
    public record SharedLibDynamicFieldService : ISharedLibDynamicFieldService
    {
        /// <summary>
        /// Every method reads and stages changes through this one context, so the changes from
        /// several calls build up on it until it is saved.
        /// </summary>
        private readonly IDbContext _context;
        private readonly IMapper _mapper;
        private readonly ILogger<SharedLibDynamicFieldService> _logger;

        public SharedLibDynamicFieldService(IDbContext context, IMapper mapper, ILogger<SharedLibDynamicFieldService> logger)
        {
            _context = context;
            _mapper = mapper;
            _logger = logger;
        }

        /// <summary>
        /// Builds a new field from the request after validating its category, its uniqueness and
        /// its sort number. It stages the field and any hand-entered options on the context, and
        /// returns the tracked entity before anything is saved.
        /// </summary>
        public async Task<DynamicFields> AddDynamicField(SharedLibAddDynamicField record, CancellationToken cancellationToken)
        {
            Guard.Against.Null(record, nameof(AddDynamicField));
            // The category is read without tracking and only serves the checks below. A missing
            // category or a disabled one stops the add.
            var cat = _context.Set<DynamicFieldCategories>().Where(f => f.Id == record.DynamicFieldCategoryId).AsNoTracking().FirstOrDefault();
            if (cat == null)
            {
                throw new Exceptions.ValidationException("Invalid Category ");
            }
            if (!cat.IsEnabled)
            {
                throw new Exceptions.ValidationException("Category is not active ");
            }

            // The document check applies only when both sides carry a positive DocumentId. A
            // category with DocumentId 0 accepts fields for any document, and a request with
            // DocumentId 0 skips the check.
            if(cat.DocumentId > 0 && record.DocumentId > 0 && cat.DocumentId != record.DocumentId)
            {
                throw new Exceptions.ValidationException("Invalid Category");
            }

            // A clash is either the same Id anywhere, or the same label within the same document.
            // For example, label "Color" may exist once in document 3 and once in document 4, but
            // not twice in document 3.
            var existingField = _context.Set<DynamicFields>().Where(f => f.Id == record.Id || (f.DocumentId == record.DocumentId && f.FieldLabel == record.FieldLabel)).AsNoTracking().FirstOrDefault();
            if (existingField != null)
            {
                throw new Exceptions.ValidationException("Repeated Field");
            }
            // A positive SortNo is taken as given, but it must be free within this category and
            // document. Zero or a negative value asks for the next free number instead.
            var sortNo = record.SortNo;
            if (record.SortNo > 0)
            {
                var sortNoExists = _context.Set<DynamicFields>().Where(f =>  f.SortNo == record.SortNo && f.DynamicFieldCategoryId == cat.Id && f.DocumentId == record.DocumentId).AsNoTracking().FirstOrDefault();
                if (sortNoExists != null)
                {
                    throw new Exceptions.ValidationException("SortNo is Exists");

                }
            }
            else 
            {
                // Next number is the highest SortNo in this category and document plus one. For
                // example, stored numbers 1 and 4 give 5, and no stored fields give 0 + 1 = 1. The
                // Any check comes first because Max over an empty set of non-nullable ints throws.
                sortNo = (_context.Set<DynamicFields>().Any(f=> f.DynamicFieldCategoryId == cat.Id && f.DocumentId == record.DocumentId) ? 
                    _context.Set<DynamicFields>().Where(f => f.DynamicFieldCategoryId == cat.Id && f.DocumentId == record.DocumentId).AsNoTracking().Max(f => f.SortNo) : 0) + 1;
            }
            // OptionsFromLookup defaults to false when the request leaves it null. The other
            // values are copied as sent.
            var entryObj = new DynamicFields
            {
                Id = record.Id,
                DynamicFieldCategoryId = record.DynamicFieldCategoryId,
                IsEnabled = record.IsEnabled,
                SortNo = sortNo,
                FieldLabel = record.FieldLabel,
                FieldHint = record.FieldHint,
                DefaultValue = record.DefaultValue,
                Datatype = record.Datatype,
                DocumentId = record.DocumentId,
                IsRequired = record.IsRequired,
                Notes = record.Notes,
                MaxValue = record.MaxValue,
                MinValue = record.MinValue,
                OptionsFromLookup = record.OptionsFromLookup != null?record.OptionsFromLookup.Value:false,
                LookupSource = record.LookupSource,
            };
            // The entity's own Validate runs before the lookup rules below, so its failures are
            // reported first.
            entryObj.Validate();
            // A field whose options come from a lookup must name its lookup source.
            if (entryObj.OptionsFromLookup)
            {
                if(string.IsNullOrEmpty(entryObj.LookupSource))
                {
                    throw new Exceptions.ValidationException("LookupSource must not be empty if Options are from lookup");
                }
            }
            // Lookup options only make sense for the three list datatypes. Any other datatype
            // combined with OptionsFromLookup is refused.
            if (entryObj.OptionsFromLookup)
            {
                if (record.Datatype != "DropdownList" && record.Datatype != "RadioButtonList" && record.Datatype != "CheckboxList")
                {
                    throw new Exceptions.ValidationException("If Options are from lookup the datatype must be a list");
                }
            }

            // The tracked entity returned by Add is the one passed to handleDetails and returned,
            // so its Id ties the new options to this field.
            var entry = _context.Set<DynamicFields>().Add(entryObj).Entity;
            // Only list fields with hand-entered options need options here. Lookup lists and every
            // other datatype ignore record.Options.
            switch (record.Datatype)
            {
                case "DropdownList":
                case "RadioButtonList":
                case "CheckboxList":
                    {
                        if (!entryObj.OptionsFromLookup)
                        {
                            if (record.Options == null || !record.Options.Any())
                            {
                                // The message includes the serialized options, an empty list when
                                // they are null, so the offending input shows in the error.
                                throw new Exceptions.ValidationException("Options is required for (" + record.Datatype + ") datatype " + Newtonsoft.Json.JsonConvert.SerializeObject(record.Options ?? new List<EditDynamicFieldOptions>()));
                            }
                            // No delete list is passed because a new field has no stored options
                            // to remove.
                            await handleDetails(entry, record.Options, null, cancellationToken);
                        }
                        break;

                    }
                default:
                    {
                        break;

                    }
            }
            // The returned entity is staged on the context and is not saved yet.
            return entry;
        }
        /// <summary>
        /// Merges the incoming options with the stored ones. Items without an Id are new, items
        /// with an Id are updates, and DeletedIds are removed. It returns early when both lists are
        /// empty and the field has stored options, so a field that has none (a text or lookup field
        /// turned into a manual list) still meets the "options required" check below.
        /// </summary>
        public async Task handleDetails(DynamicFields record, List<EditDynamicFieldOptions>? lstItems, List<Guid>? DeletedIds, CancellationToken cancellationToken)
        {
            if ((lstItems == null || lstItems.Count == 0) && (DeletedIds == null || DeletedIds.Count == 0)
                && await _context.Set<DynamicFieldOptions>().AnyAsync(f => f.DynamicFieldId == record.Id, cancellationToken))
            {
                return;

            }
            // The incoming options are sorted into three buckets. The added and updated lists are
            // filled below, and the deleted ids come from the caller.
            List<EditDynamicFieldOptions> addedItems = new List<EditDynamicFieldOptions>();
            List<EditDynamicFieldOptions> updatedItems = new List<EditDynamicFieldOptions>();
            List<Guid> deletedIds = new List<Guid>();


            // These ids are used in the stored-options query below, so options being deleted are
            // not counted as survivors.
            deletedIds = DeletedIds != null ? DeletedIds : new List<Guid>();
            lstItems?.ForEach(item =>
            {
                // The caller's items are changed in place: each is tied to this field, and new
                // ones also receive an Id.
                item.DynamicFieldId = record.Id;

                if (item.Id == null || item.Id == Guid.Empty)
                {
                    // The Id is set before mapping, so AddNewItems gets a non-empty Id and takes
                    // its existence-check branch instead of making a second Id.
                    item.Id = Guid.NewGuid();
                    var entry = _mapper.Map<EditDynamicFieldOptions>(item);
                    addedItems.Add(entry);
                }
                else
                {
                    var entry = _mapper.Map<EditDynamicFieldOptions>(item);
                    updatedItems.Add(entry);
                }
            });


            // Loads the stored options of this field, leaving out those marked for deletion. These
            // rows are the survivors that the later checks and the options minimum count against.
            List<DynamicFieldOptions> ExistItems = await _context.Set<DynamicFieldOptions>().Where(f => f.DynamicFieldId == record.Id && !deletedIds.Contains(f.Id)).ToListAsync(default);
            List<EditDynamicFieldOptions> AllItems = new List<EditDynamicFieldOptions>();
            if(ExistItems != null )
            {
                AllItems.AddRange( _mapper.Map<List<EditDynamicFieldOptions>>(ExistItems));
                // Each update must target a surviving stored option of this field. An option that
                // is both updated and listed in DeletedIds is therefore refused with "Option Not
                // Found".
                if (updatedItems != null && updatedItems.Count > 0)
                {
                    foreach (var item in updatedItems)
                    {
                        if (!ExistItems.Where(f => f.Id == item.Id).Any())
                        {
                            throw new Exceptions.ValidationException($"Option Not Found ({item.Id})");
                        }
                    }
                }
            }
            
            // AllItems is the surviving options plus the new ones that AddNewItems inserts (those
            // with a key and a value). A list field must end with at least one. For example, a
            // field with 2 options, both deleted and none added, is rejected.
            AllItems.AddRange(_mapper.Map<List<EditDynamicFieldOptions>>(addedItems.Where(f => !string.IsNullOrEmpty(f.OptionKey) && !string.IsNullOrEmpty(f.OptionValue)).ToList()));

            // The at-least-one-option rule applies only to list datatypes. Other datatypes may end
            // this method with no options.
            switch (record.Datatype)
            {
                case "DropdownList":
                case "RadioButtonList":
                case "CheckboxList":
                    {

                        if (AllItems == null || !AllItems.Any())
                        {
                            throw new Exceptions.ValidationException("Options is required for (" + record.Datatype + ") datatype ");
                        }

                        break;

                    }
                

            }
            // The order is adds, then updates, then deletes. Every change in this method is staged
            // on the context and nothing is saved here.
            await AddNewItems(addedItems, record, cancellationToken);
            await UpdateItems(updatedItems, AllItems, record);


            // Deleted ids are matched only within this field, so ids that belong to other fields'
            // options are ignored.
            if (DeletedIds != null && DeletedIds.Count > 0)
            {
                var deletedOptions = await _context.Set<DynamicFieldOptions>().AsNoTracking().Where(f => DeletedIds.Contains(f.Id) && f.DynamicFieldId == record.Id).ToListAsync(default);
                _context.Set<DynamicFieldOptions>().RemoveRange(deletedOptions);
            }

        }

        /// <summary>
        /// Inserts the new options that carry both a key and a value, and silently skips the rest.
        /// An Id that is already set must not exist on any option row of any field; otherwise a
        /// fresh Id is generated.
        /// </summary>
        private async Task AddNewItems(List<EditDynamicFieldOptions> addedItems, DynamicFields record, CancellationToken cancellationToken)
        {
            if (addedItems != null)
            {
                foreach (var item in addedItems)
                {
                    if (item != null)
                    {
                        if (item.Id != null && item.Id != Guid.Empty)
                        {
                            var exists = await _context.Set<DynamicFieldOptions>().Where(x => x.Id == item.Id).FirstOrDefaultAsync(default);
                            if (exists != null)
                            {
                                // This Id check spans every stored option, not just this field's
                                // options, because option Ids must be unique across the whole
                                // table.
                                throw new Exceptions.ConflictException("Option Id Already Exists");
                            }

                        }
                        else
                        {
                            item.Id = Guid.NewGuid();
                        }
                        if (!string.IsNullOrEmpty(item.OptionKey) && !string.IsNullOrEmpty(item.OptionValue))
                        {
                            // Option keys must be unique within one field. The check runs against
                            // the stored rows and the other new options of the request.
                            var exists = await _context.Set<DynamicFieldOptions>().AsNoTracking().Where(x => x.DynamicFieldId == record.Id && x.OptionKey == item.OptionKey).FirstOrDefaultAsync(default);
                            // The stored rows cannot show options staged earlier in this loop, so
                            // the request itself is also counted. For example, two new items with
                            // key "a" give a count of 2 and a conflict. The count covers every
                            // added item, including ones that are skipped for lacking a value.
                            if (exists != null || addedItems.Count(x => x.OptionKey == item.OptionKey) > 1)
                            {
                                throw new Exceptions.ConflictException("Option Key(" + item.OptionKey + ") Already Exists");
                            }
                            var entryObj =
                                 new DynamicFieldOptions
                                 {
                                     Id = item.Id != null && item.Id != Guid.Empty ? (Guid)item.Id: Guid.NewGuid(),
                                     DynamicFieldId = record.Id,
                                     OptionKey = item.OptionKey,
                                     OptionValue = item.OptionValue,
                                     IsEnabled = item.IsEnabled != null ? (bool)item.IsEnabled : true,
                                 };

                            // This only stages the option on the context; it reaches the database
                            // when the context is saved.
                            await _context.Set<DynamicFieldOptions>().AddAsync(entryObj);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Applies partial updates to stored options of this field. A null key, value or enabled
        /// flag keeps the stored value.
        /// </summary>
        private async Task UpdateItems(List<EditDynamicFieldOptions> updatedItems, List<EditDynamicFieldOptions> AllItems, DynamicFields record)
        {


            if (updatedItems.Count > 0)
            {
                foreach (var item in updatedItems)
                {
                    // The lookup requires both the Id and this field, so an option that belongs to
                    // another field raises NotFoundException.
                    var exist = await _context.Set<DynamicFieldOptions>().Where(f => f.Id == item.Id && f.DynamicFieldId == record.Id).FirstOrDefaultAsync();
                    if (exist == null)
                        throw new NotFoundException("Dynamic Field record is not found " + item.Id);
                    // The with-expression builds a merged copy. The tracked entity is not changed
                    // until SetValues runs below.
                    var entry = exist with
                    {
                        DynamicFieldId = record.Id,
                        OptionKey = item.OptionKey ?? exist.OptionKey,
                        OptionValue = item.OptionValue ?? exist.OptionValue,
                        IsEnabled = item.IsEnabled != null ? (bool)item.IsEnabled : exist.IsEnabled,
                    };

                    // Key uniqueness is checked only when the key actually changes, and the option
                    // itself is excluded from the check.
                    if (entry.OptionKey != exist.OptionKey)
                    {
                        var exists = await _context.Set<DynamicFieldOptions>().AsNoTracking().Where(x => x.DynamicFieldId == record.Id && x.OptionKey == entry.OptionKey && x.Id != entry.Id).FirstOrDefaultAsync(default);
                        if (exists != null)
                        {
                            throw new Exceptions.ConflictException("Option Key(" + item.OptionKey + ") Already Exists");
                        }
                    }

                    // SetValues copies the merged values onto the tracked row, so EF Core marks
                    // only the changed properties as modified.
                    _context.Set<DynamicFieldOptions>().Entry(exist).CurrentValues.SetValues(entry);

                }
            }
        }
        /// <summary>
        /// Merges a partial update into a stored field, checks the merged result, and applies it to
        /// the tracked entity. Options are then handled according to the merged datatype and lookup
        /// setting, and the merged copy is returned.
        /// </summary>
        public async Task<DynamicFields> UpdateDynamicField(SharedLibUpdateDynamicField record, CancellationToken cancellationToken)
        {
            Guard.Against.Null(record, nameof(UpdateDynamicField));

            // This query tracks the entity, because the merged values are later written onto this
            // same instance.
            var exists = _context.Set<DynamicFields>().Where(f => f.Id == record.Id).FirstOrDefault();
            if (exists == null)
            {
                throw new Exceptions.ValidationException("Record is not found ");
            }

            // A null in the request keeps the stored value. SortNo changes only when positive, and
            // DocumentId is not part of the merge, so a field keeps its document. For example,
            // with SortNo 0 and Datatype null, the stored number and datatype both stay.
            var entryObj = exists with
            {
                Id = record.Id,
                DynamicFieldCategoryId = record.DynamicFieldCategoryId != null ? (Guid)record.DynamicFieldCategoryId : exists.DynamicFieldCategoryId,
                IsEnabled = record.IsEnabled != null ? (bool)record.IsEnabled : exists.IsEnabled,
                SortNo = record.SortNo != null && record.SortNo > 0 ? (int)record.SortNo : exists.SortNo,
                Datatype = record.Datatype ?? exists.Datatype,
                FieldHint = record.FieldHint ?? exists.FieldHint,
                DefaultValue = record.DefaultValue ?? exists.DefaultValue,
                FieldLabel = record.FieldLabel ?? exists.FieldLabel,
                Notes = record.Notes ?? exists.Notes,
                MinValue = record.MinValue ?? exists.MinValue,
                MaxValue = record.MaxValue ?? exists.MaxValue,
                IsRequired = record.IsRequired != null ? (bool)record.IsRequired : exists.IsRequired,
                LookupSource = record.LookupSource ?? exists.LookupSource,
                OptionsFromLookup = record.OptionsFromLookup != null ? (bool)record.OptionsFromLookup : exists.OptionsFromLookup

            };

            // Unlike the add path, which matches a label within one document, this check spans
            // every field except this one.
            if (exists.FieldLabel != entryObj.FieldLabel)
            {
                var labelTaken = await _context.Set<DynamicFields>().AnyAsync(f => f.FieldLabel == entryObj.FieldLabel
                 && f.Id != entryObj.Id);
                if (labelTaken)
                {
                    throw new Exceptions.ValidationException("FieldLabel is unavailable ");
                }
            }
            // A changed sort number, or a move to another category, needs the sort number free
            // within the field's category and document. Both are the values after the merge.
            if (exists.SortNo != entryObj.SortNo || exists.DynamicFieldCategoryId != entryObj.DynamicFieldCategoryId)
            {
                var sortNoTaken = await _context.Set<DynamicFields>().AnyAsync(f => f.SortNo == entryObj.SortNo && f.DocumentId == entryObj.DocumentId && f.
                DynamicFieldCategoryId == entryObj.DynamicFieldCategoryId
                 && f.Id != entryObj.Id);
                if (sortNoTaken)
                {
                    throw new Exceptions.ValidationException("SortNo is unavailable ");
                }
            }
            DynamicFieldValues? existingValue = null;
            // The datatype may change only while no value rows exist for this field, because
            // stored values were checked against the old datatype.
            if (exists.Datatype != entryObj.Datatype)
            {
                 existingValue = await _context.Set<DynamicFieldValues>().Where(f => f.DynamicFieldId == record.Id).FirstOrDefaultAsync(default);
                if (existingValue != null)
                {
                    throw new Exceptions.ValidationException("Could not alter datatype for this field ,because it has values ");
                }
            }


            // These lookup rules run on the merged values. For example, a field stored with
            // OptionsFromLookup true and a LookupSource keeps both when the request leaves them
            // null.
            if (entryObj.OptionsFromLookup )
            {
                if (string.IsNullOrEmpty(entryObj.LookupSource))
                {
                    throw new Exceptions.ValidationException("LookupSource must not be empty if Options are from lookup");
                }
            }
          
            if (entryObj.OptionsFromLookup)
            {
                if (entryObj.Datatype != "DropdownList" && entryObj.Datatype != "RadioButtonList" && entryObj.Datatype != "CheckboxList")
                {
                    throw new Exceptions.ValidationException("If Options are from lookup the datatype must be a list");
                }
            }
            // Validate runs on the merged entity before its values are copied onto the tracked
            // one.
            entryObj.Validate();
            // This writes the merged values onto the tracked entity; nothing is saved here.
            _context.Set<DynamicFields>().Entry(exists).CurrentValues.SetValues(entryObj);

            // The switch uses the new datatype. A hand-entered list merges its options, while a
            // lookup list or any other datatype drops every stored option. For example, changing a
            // DropdownList to a text type removes its options.
            switch (entryObj.Datatype)
            {
                case "DropdownList":
                case "RadioButtonList":
                case "CheckboxList":
                    {
                        if (!entryObj.OptionsFromLookup)
                        {
                            // The merged copy is passed to handleDetails, which needs its Id and
                            // new Datatype. With no options and no deletions, stored options are
                            // kept as they are.
                            await handleDetails(entryObj, record.Options, record.DeletedOptionIds, cancellationToken);
                        }
                        else
                        {
                            var storedOptions = await _context.Set<DynamicFieldOptions>().Where(f => f.DynamicFieldId == entryObj.Id).ToListAsync(default);
                            if (storedOptions.Any())
                            {
                                _context.Set<DynamicFieldOptions>().RemoveRange(storedOptions);

                            }
                        }
                        break;

                    }
                default:
                    {
                        var storedOptions = await _context.Set<DynamicFieldOptions>().Where(f => f.DynamicFieldId == entryObj.Id).ToListAsync(default);
                        if (storedOptions.Any())
                        {
                            _context.Set<DynamicFieldOptions>().RemoveRange(storedOptions);

                        }
                        break;

                    }
            }
            // The merged copy is returned, not the tracked instance, although both hold the same
            // values.
            return entryObj;
        }
        /// <summary>
        /// Stages removal of a field only when no values refer to it. It returns true or throws,
        /// and nothing is saved here.
        /// </summary>
        public async Task<bool> DeleteDynamicField(System.Guid recordId, CancellationToken cancellationToken)
        {

            var exists = await _context.Set<DynamicFields>().Where(f => f.Id == recordId).FirstOrDefaultAsync();
            if (exists == null)
            {
                throw new Exceptions.ValidationException("Record is not found ");
            }
            var hasValues = await _context.Set<DynamicFieldValues>().AsNoTracking().Where(f => f.DynamicFieldId == recordId).AnyAsync();
            if (hasValues)
            {
                throw new Exceptions.ValidationException("This Record has related Dynamic Field Values");
            }
            _context.Set<DynamicFields>().Remove(exists);

            return true;
        }
        /// <summary>
        /// Loads a field with its options and maps it to a result. A missing Id raises
        /// ValidationException, so null is never returned.
        /// </summary>
        public async Task<DynamicFieldResult?> GetByIdDynamicField(Guid Id)
        {

            var entry = await _context.Set<DynamicFields>().Where(x => x.Id == Id).Include(f=> f.Options).FirstOrDefaultAsync();

            if (entry == null)
            {
                throw new Exceptions.ValidationException("Record is not found");
            }
            var dto = _mapper.Map<DynamicFieldResult>(entry);
            // Options are mapped one by one only when the field has any. Otherwise dto.Options
            // keeps whatever the mapper set.
            if (entry.Options.Any())
            {
                dto.Options = new List<DynamicFieldOptionResult>();
                foreach (var item in entry.Options)
                {
                    dto.Options.Add(_mapper.Map<DynamicFieldOptionResult>(item));
                }

            }

            return dto;

        }
        /// <summary>
        /// Returns one page of fields together with paging info. A non-null Ids list takes
        /// precedence over the search text, and in that case the search is ignored.
        /// </summary>
        public async Task<GetPageDynamicFieldsResult> GetPageDynamicFields(CommonGetPageReqDto grpcReq, List<string> Ids)
        {
            int pageSize = grpcReq?.PageSize ?? 0;
            // A page index of zero, a negative one or a missing one becomes 1.
            int pageIndex = (grpcReq?.PageIndex ?? 0 )> 0 ? grpcReq?.PageIndex ?? 0 : 1;
            string search = (grpcReq?.Search ?? "").ToLower();


            // Search matches a case-insensitive substring of the label. The filters and orders
            // from the request are applied in the database before paging.
            var query = _context.Set<DynamicFields>().Include(f=> f.Options).Where(x => Ids != null ? Ids.Contains(x.Id.ToString()) : (string.IsNullOrEmpty(search) || (x.FieldLabel.ToLower().Contains(search))))
                .ApplyFilters(grpcReq?.FiltersV3)
                .ApplyFilters<DynamicFields, Guid>(grpcReq?.Filters ?? new MapField<string, CommonPropFilterItemDto>(), _logger)
                .ApplyOrders<DynamicFields, Guid>(grpcReq?.Orders ?? new MapField<string, CommonPropOrderValue>(), _logger);
  
            // The count is taken after the filters, so TotalItems and TotalPages describe the
            // filtered set.
            int totalCount = await query.CountAsync();
            // Without a page size (0, or -1 for all records) the page holds every item.
            if (pageSize <= 0) pageSize = Math.Max(totalCount, 1);
            // Example: 25 matching items, page size 10, page index 3 gives Skip 20 and Take 10,
            // which returns the last 5 items.
            var items = await query.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToListAsync();
            var entries = items.Select(f =>
            {
                return _mapper.Map<DynamicFieldResult>(f);
            }).ToList();

            // Each field on the page costs one category query, which fills in the category's sort
            // number.
            foreach (var item in entries)
            {
              var cat= await  _context.Set<DynamicFieldCategories>().AsNoTracking().Where(f => f.Id == item.DynamicFieldCategoryId).FirstOrDefaultAsync();
                if(cat != null)
                {
                    item.CategorySortNo = cat.SortNo;
                }
            }
            // Sorting happens after paging, so it only reorders items within the page. The
            // database ordering decides which items land on the page.
            entries = entries.OrderBy(f=> f.CategorySortNo).ThenBy(f=> f.SortNo).ToList();

            // pageSize is at least 1 by now, so there is no division by zero. For 25 items at size
            // 10, Ceiling(2.5) gives 3 pages; 0 items give 0 pages.
            decimal count = (decimal)totalCount / pageSize;

            return new GetPageDynamicFieldsResult(entries
                , new CommonPageInfoResDto
                {
                    PageSize = pageSize,
                    TotalPages = (int)(Math.Ceiling(count)),
                    PageIndex = pageIndex,
                    TotalItems = totalCount,
                }
                );

        }
        /// <summary>
        /// Returns every matching field without paging, using the same Ids, search, filter and
        /// order rules as the paged query.
        /// </summary>
        public async Task<GetAllDynamicFieldsResult> GetAllDynamicFields(CommonGetAllReqDto grpcReq, List<string> Ids)
        {

            string search = (grpcReq?.Search ?? "").ToLower();
            var items = await _context.Set<DynamicFields>().Where(x => Ids != null ? Ids.Contains(x.Id.ToString()) : (string.IsNullOrEmpty(search) || (x.FieldLabel.ToLower().Contains(search))))
                .ApplyFilters(grpcReq?.FiltersV3)
                .ApplyFilters<DynamicFields, Guid>(grpcReq?.Filters ?? new MapField<string, CommonPropFilterItemDto>(), _logger)
                .ApplyOrders<DynamicFields, Guid>(grpcReq?.Orders ?? new MapField<string, CommonPropOrderValue>(), _logger)
                .ToListAsync();


            var query = items.Select(f =>
            {
                return _mapper.Map<DynamicFieldResult>(f);
            }).ToList();

            // All category sort numbers are loaded once into a dictionary instead of one query per
            // field.
            var cats = await _context.Set<DynamicFieldCategories>().AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.SortNo);

            foreach (var item in query)
            {
                // A field whose category is missing keeps the CategorySortNo set by the mapper.
                if (cats.TryGetValue(item.DynamicFieldCategoryId, out int sortNo))
                {
                    item.CategorySortNo = sortNo;
                }

            }
            // Enumerable.OrderBy is stable, so the database ordering from ApplyOrders survives
            // only among fields with equal category and field sort numbers.
            query = query.OrderBy(f => f.CategorySortNo).ThenBy(f => f.SortNo).ToList();

            return new GetAllDynamicFieldsResult(
                query
                );

        }
        /// <summary>
        /// Lists a document's fields, each with its value for one record when RecordId is given.
        /// Fields from the document named by DocCode2 are included as well.
        /// </summary>
        public async  Task<List<DynamicFieldWithValueResult>> GetDocumentDynamicFieldWithValues(CommonGetAllReqDto grpcReq, int DocumentId, Guid? RecordId, List<string> Ids)
        {

            var documentIds = new List<int> { DocumentId };
            string search = (grpcReq?.Search ?? "").ToLower();

            // The document must exist. It is tracked here but is only read.
            var doc = await _context.Set<Documents>().Where(f=> f.Id == DocumentId).FirstOrDefaultAsync();
            if(doc == null)
            {
                throw new Exceptions.ValidationException("Invalid document");
            }
            // When DocCode2 is set, the document whose DocCode equals it is added, so fields from
            // both documents are returned together.
            if (!string.IsNullOrEmpty(doc.DocCode2))
            {
                var doc2 = await _context.Set<Documents>().Where(f => f.DocCode == doc.DocCode2).FirstOrDefaultAsync();
                //try to find the main document
                if (doc2 != null)
                {
                    documentIds.Add(doc2.Id);
                }
            }

           // With a non-empty RecordId, only enabled fields are returned. Without one, disabled
           // fields are listed too.
           var query= await _context.Set<DynamicFields>().Include(f=> f.Options).Where(x => documentIds.Contains(x.DocumentId) && (Ids != null ? Ids.Contains(x.Id.ToString()) : (string.IsNullOrEmpty(search) || (x.FieldLabel.ToLower().Contains(search)))) && (RecordId != null && RecordId != Guid.Empty ? x.IsEnabled : true)) 
                .ApplyFilters(grpcReq?.FiltersV3)
                .ApplyFilters<DynamicFields, Guid>(grpcReq?.Filters ?? new MapField<string, CommonPropFilterItemDto>(), _logger)
                .ApplyOrders<DynamicFields, Guid>(grpcReq?.Orders ?? new MapField<string, CommonPropOrderValue>(), _logger)
                .ToListAsync();

            var entries = query.Select(f =>
            {
                return _mapper.Map<DynamicFieldWithValueResult>(f);
            }).ToList();

            var cats = await _context.Set<DynamicFieldCategories>()
                .AsNoTracking()
                .ToDictionaryAsync(c => c.Id, c => c.SortNo);

            if (entries != null && entries.Any())
            {
                foreach (var item in entries)
                {
                    if (cats.TryGetValue(item.DynamicFieldCategoryId, out int sortNo))
                    {
                        item.CategorySortNo = sortNo;
                    }

                }

                // Keying by field Id relies on one value row per field and record, which
                // SetRecordDynamicFieldValues keeps by updating an existing row instead of adding
                // another.
                Dictionary<Guid, DynamicFieldValues>? values = null;
                if (RecordId != null && RecordId != Guid.Empty)
                {
                    // Only values of the returned fields are fetched; the list of field Ids is
                    // sent to the database in one query.
                    values = await _context.Set<DynamicFieldValues>().Where(f => f.RecordId == RecordId.Value && entries.Select(q => q.Id).Contains(f.DynamicFieldId)).AsNoTracking().ToDictionaryAsync(f => f.DynamicFieldId);
                }
                if (values != null)
                {
                    foreach (var item in entries)
                    {
                        // Fields that have no stored value keep the mapper's defaults for TheValue
                        // and RecordId.
                        if (values.TryGetValue(item.Id, out DynamicFieldValues? value))
                        {
                            item.TheValue = value.TheValue;
                            item.RecordId = value.RecordId;
                        }
                    }
                }
                entries = entries.OrderBy(f => f.CategorySortNo).ThenBy(f => f.SortNo).ToList();



            }
            // An empty result comes back as an empty list, never null.
            return entries ?? new List<DynamicFieldWithValueResult>();
        }
        /// <summary>
        /// Validates each submitted value against its field and stages an insert or an update per
        /// field and record. A throw partway through leaves the earlier items staged on the
        /// context. The result is always an empty list.
        /// </summary>
        public async Task<List<DynamicFieldWithValueResult>> SetRecordDynamicFieldValues(int DocumentId, Guid RecordId, List<EditFieldValue> FieldsValues)
        {
            if (FieldsValues.Any())
            {
                foreach (var item in FieldsValues)
                {
                    var field = await _context.Set<DynamicFields>()
                        .Where(f => f.Id == item.DynamicFieldId).AsNoTracking().FirstOrDefaultAsync();
                    if(field == null)
                    {
                        throw new Exceptions.ValidationException("Invalid DynamicField");
                    }
                    // Values cannot be set on disabled fields, whether or not they are required.
                    if (!field.IsEnabled)
                    {
                        throw new Exceptions.ValidationException("Field (" + field.FieldLabel + ") is not active");
                    }
                    // Only an empty value fails the required check, so the literal text "null"
                    // passes it.
                    if (field.IsRequired && string.IsNullOrEmpty(item.TheValue))
                    {
                        throw new Exceptions.ValidationException("Field (" + field.FieldLabel + ") is required");
                    }

                    // An empty value, or the text "null" in any case, skips the format checks and
                    // is still stored as given.
                    if (!string.IsNullOrEmpty(item.TheValue) && !item.TheValue.ToLower().Equals("null"))
                    {

                        switch (field.Datatype)
                        {
                            case "Bool":
                                bool valueBool;
                                // bool.TryParse accepts "true" or "false" in any case; anything
                                // else, such as "1", is refused.
                                if (!bool.TryParse(item.TheValue, out valueBool))
                                {
                                    throw new Exceptions.ValidationException("The Value of Dynamic Field (" + item.TheValue + ") is invalid format  ");
                                }

                                break;
                            case "Integer":
                                int valueInt;
                                // int.TryParse and the double and DateTime parsers below use the
                                // current culture's formats.
                                if (!int.TryParse(item.TheValue, out valueInt))
                                {
                                    throw new Exceptions.ValidationException("The Value of Dynamic Field (" + item.TheValue + ") is invalid format  ");
                                }

                                break;
                            case "Date":
                            case "DateTime":
                                DateTime valueDateTime;
                                if (!DateTime.TryParse(item.TheValue, out valueDateTime))
                                {
                                    throw new Exceptions.ValidationException("The Value of Dynamic Field (" + item.TheValue + ") is invalid format  ");
                                }

                                break;
                            case "Numeric":
                                double valueDouble;
                                if (!double.TryParse(item.TheValue, out valueDouble))
                                {
                                    throw new Exceptions.ValidationException("The Value of Dynamic Field (" + item.TheValue + ") is invalid format  ");
                                }

                                break;
                            case "URL":
                                // Only absolute URIs pass; a relative path such as "page/1" is
                                // refused.
                                if (!Uri.TryCreate(item.TheValue, UriKind.Absolute, out Uri? valueUri))
                                {
                                    throw new Exceptions.ValidationException("The Value of Field (" + item.TheValue + ") is invalid format  ");
                                }

                                break;
                            case "Email":
                                if (!item.TheValue.IsValidEmail())
                                {
                                    throw new Exceptions.ValidationException("The Value of Field (" + item.TheValue + ") is invalid format  ");
                                }

                                break;
                            case "Currency":
                                if (!item.TheValue.IsValidCurrency())
                                {
                                    throw new Exceptions.ValidationException("The Value of Field (" + item.TheValue + ") is invalid format  ");
                                }

                                break;
                            // List values are checked against the stored options of this field,
                            // and a list field with no stored options rejects every non-empty
                            // value.
                            case "DropdownList":
                            case "CheckboxList":
                            case "RadioButtonList":
                                var listItems = await _context.Set<DynamicFieldOptions>().Where(f => f.DynamicFieldId == item.DynamicFieldId).ToListAsync();
                                if (!listItems.Any())
                                {
                                    throw new Exceptions.ValidationException("Dynamic Field (" + item.TheValue + ") must has Options ");
                                }
                                if (field.Datatype == "CheckboxList")
                                {
                                    // A CheckboxList value holds keys separated by ';'. It passes
                                    // when every key matches an option. For example, "a;zz"
                                    // against options a and b is refused.
                                    var values = item.TheValue.Split(';');
                                    if (values.Any(v => !listItems.Any(f => f.OptionKey == v)))
                                    {
                                        throw new Exceptions.ValidationException("The Value of Field (" + item.TheValue + ") is not in list Options  ");
                                    }
                                }
                                else if (!listItems.Where(f => f.OptionKey == item.TheValue).Any())
                                {
                                    throw new Exceptions.ValidationException("The Value of Field (" + item.TheValue + ") is not in list Options  ");
                                }

                                break;

                        }
                    }
                    // The value row is upserted by field and record. An existing row is tracked,
                    // so assigning TheValue marks it modified.
                    var exist = await _context.Set<DynamicFieldValues>().Where(f => f.DynamicFieldId == item.DynamicFieldId && f.RecordId == RecordId).FirstOrDefaultAsync();
                    if (exist == null)
                    {
                        await _context.Set<DynamicFieldValues>().AddAsync(new DynamicFieldValues
                        {
                            Id = Guid.NewGuid(),
                            RecordId = RecordId,
                            DynamicFieldId = item.DynamicFieldId,
                            TheValue = item.TheValue
                        });
                    }
                    else
                    {
                        exist.TheValue = item.TheValue;
                    }

                }
            }

return new List<DynamicFieldWithValueResult>();
        }

        /// <summary>
        /// Stages removal of this record's value for every field of the given document, and returns
        /// true. Only the first matching value row per field is removed.
        /// </summary>
        public async Task<bool> DeleteRecordDynamicFieldValues(int DocumentId, Guid RecordId) {
            var fields = await _context.Set<DynamicFields>()
                   .Where(f => f.DocumentId == DocumentId).AsNoTracking().ToListAsync();
            if (fields != null)
            {
              foreach (var field in fields)
                {
                    var exists = await _context.Set<DynamicFieldValues>().Where(f => f.DynamicFieldId == field.Id && f.RecordId == RecordId).FirstOrDefaultAsync();
                    if (exists != null)
                    {
                        _context.Set<DynamicFieldValues>().Remove(exists);
                    }
                }
            }
            return true;
        }

    }
}
