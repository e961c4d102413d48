/*
 * Extends the application's EF Core context base with lookups that merge tracked, unsaved entities
 * with database rows, and with running numbers for order and line numbers. GetEntitiesAsyncV2 is
 * the core query: it filters the change tracker's local view in memory, drops Deleted entries,
 * then adds database rows whose Id is not already held locally. The numbering methods keep their
 * counters in DocumentsMaxNo rows and read them through that same merge, so a counter added
 * earlier in the same context is seen again before saving. Counter rows are only added or changed
 * in the change tracker; they persist when the caller saves the context.
 */
using BuildingBlocks.Core.Model;
using BuildingBlocks.EFCore;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DocumentMaxNoInfo.Models;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Linq.Expressions;
using System.Runtime.InteropServices;

namespace CustomSharedLib.Configurations
{

    public abstract partial class CustomSharedDbContext : AppDbContextBase
    {
        protected CustomSharedDbContext(DbContextOptions options, ICurrentTenantAndUserProvider currentTenantAndUserProvider) : base(options, currentTenantAndUserProvider)
        {
        }


        public virtual async Task<T> GetEntityByIdAsync<T, TId>(object id) where T : Aggregate<TId>
        {
            // The local match compares string forms ignoring case, so a boxed Guid and its text
            // both match; the fallback then unboxes id to TId, which throws InvalidCastException
            // when id is not exactly a boxed TId, such as Guid text for a Guid key.
            T? entity = this.Set<T>().Local.FirstOrDefault(f =>  GetEntityId(f).Equals(id.ToString(), StringComparison.InvariantCultureIgnoreCase));
            if (entity != null) return entity;

            return await _entityById<T, TId>().Invoke(this, (TId)id);
        }

        public virtual async Task<T> GetEntityByIdAsync<T>(object id, IServiceProvider? _sp=null) where T : Aggregate<Guid>
        {
            // An id that is null or not Guid text returns default, which is null for these entity
            // types, and nothing is queried.
            if (Guid.TryParse(id?.ToString(), out Guid guidId) == false) return default;
            var entity = this.Set<T>().Local.FirstOrDefault(f => f.Id == guidId);
            if (entity != null) return entity;

            return await _entityById<T>().Invoke(this, guidId);
        }

        // 回傳符合條件的實體清單
        public virtual async Task<List<T>> GetEntitiesAsync<T>(Expression<Func<T, bool>> cond, bool localOnly=false, IServiceProvider _sp=null, bool asNoTracking=false) where T : class
        {
            // Forwards to GetEntitiesAsyncV2 with exceptDeleted true, so Deleted entities never
            // appear, and with its default tracked database query.
            return await GetEntitiesAsyncV2<T>(cond, true, localOnly);
        }

        public virtual async Task<List<T>> GetEntitiesAsyncV2<T>(Expression<Func<T, bool>> cond, 
            bool exceptDeleted=true, 
            bool localOnly=false, 
            IMapper _mapper = null, 
            bool asNoTracking = false) where T : class
        {
            // 取得所有包含的實體
            IQueryable<T> localEntities = this.Set<T>().Local.AsQueryable();
            // cond is compiled and run in memory over the local view here, but the same expression
            // is also translated to SQL below, so it must stay translatable unless localOnly is
            // true.
            var returnEntities = localEntities.Where(cond.Compile()).ToList();

            List<T> deletedEntities = new List<T>();
            if(exceptDeleted)
            {
                // Entities marked Deleted are kept out of the result, here and among the database
                // rows below, which still hold them until saved.
                deletedEntities = this.ChangeTracker.Entries<T>().Where(e => e.State == EntityState.Deleted)
                                    .Select(e => e.Entity).ToList();
                returnEntities = returnEntities.Except(deletedEntities).ToList();
            }
            
            if (localOnly) return returnEntities;

            IQueryable<T> query;
          
            query = this.Set<T>().Where(cond);
            List<T> dbEntities = new List<T>();
            if (asNoTracking)
            {
                dbEntities = await query.AsNoTracking().ToListAsync();
            }
            else
            {
                dbEntities = await query.ToListAsync();
            }

            // Local copies win over database rows with the same Id, so unsaved edits are returned
            // instead of the stored values; rows of entities marked Deleted are dropped.
            var localKeys = returnEntities.Concat(deletedEntities).Select(GetEntityId).ToHashSet();
            // Example: local holds an edited A and a Deleted D, and the database returns A, B and
            // D; the keys are {A, D}, so the result is the local A followed by B.
            var notInLocal = dbEntities.Where(e => !localKeys.Contains(GetEntityId(e))).ToList();

            // 合併結果
            return returnEntities.Concat(notInLocal).ToList();
        }

        /// <summary>
        /// Returns the first 12 of the 44 Base64 characters of the SHA-256 digest of the UTF-8
        /// text, so equal text always gives an equal key.
        /// </summary>
        public string GenerateParameterHash(string txt)
        {

            using (var sha256 = SHA256.Create())
            {
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(txt));
                return Convert.ToBase64String(hash).Substring(0, 12);
            }
        }

        public virtual async Task<long> GetCurrentLineNoAsync<T>(Expression<Func<T, bool>> cond = null, string propName = "LineNo") where T : class
        {

            var docCode = typeof(T).Name;

            // The counter key is the predicate's expression text, with its captured values, plus the
            // type name, hashed; so each order (or each day) keeps its own counter.
            string sentHash = GenerateParameterHash((cond == null ? "" : new CapturedValues().Visit(cond).ToString()) + docCode);

            // The key reads as the type name, a colon and the 12-character hash, and is matched
            // exactly against DocumentsMaxNo.Series.
            var seriesKey = $"{docCode}:{sentHash}";

            var docCodes = await GetEntitiesAsync<DocumentsMaxNo>(f => f.DocCode == docCode && f.Series == seriesKey);

            // 從cache中取
            long currentNo = 0;

            // An existing counter is used as is; the scan of entity rows below runs only when no
            // counter row exists or its highest MaxNo is zero or less.
            if (docCodes.Any())
            {
                currentNo = docCodes.Max(f => f.MaxNo);
            }

            
            
            // 檢查本地是否有
            if (currentNo <= 0)
            {
                // Seeds the counter from the highest propName value among local matches;
                // GetProperty gives "0" for a missing or null property, and long.Parse throws on
                // any non-numeric text.
                currentNo = this.Set<T>().Local.Any(cond?.Compile() ?? (f => true)) ? this.Set<T>().Local.Where(cond?.Compile() ?? (f => true))
                    .Max(f => long.Parse(GetProperty(f, propName))) : 0;

                //檢查是否有 資料庫的
                if (this.Set<T>().Any(cond ?? (f => true)))
                {

                    // Matching rows are loaded whole and parsed in memory, since parsing property
                    // text cannot be translated to SQL; the larger of the local and stored maxima
                    // wins. Example: stored LineNo values 3 and 7 with none local give 7.
                    var lineNo = this.Set<T>().Where(cond ?? (f => true)).AsEnumerable()
                        .Select(f => long.Parse(GetProperty(f, propName))).Max();

                    if (currentNo < lineNo) currentNo = lineNo;
                }
            }


            // Writes currentNo + 1 to the highest existing counter row or to a new one; in the
            // example a new row gets MaxNo 8 and 8 is returned, and a second call before saving
            // finds that added row and returns 9.
            await this.SaveDocumentsMaxNoAsync(docCodes.OrderByDescending(f => f.MaxNo).FirstOrDefault() ?? new DocumentsMaxNo()
            {
                DocCode = docCode,
                Series = seriesKey,
                MaxNo = currentNo + 1,
                DocumentId = -1
            }, null, currentNo+1, null);

            return currentNo + 1;
        }



        // 取得下一個單號
        public virtual async Task<string> GetOrderNo<TOrder>(TOrder order, string datePropName = "OrderDate", string noPropName = "OrderNo",
            int? TheYear = null, string Series = null, string orderType = null) where TOrder : class

        {
            // Only the order number text is returned; the series part is dropped.
            var result = await GetOrderNoWithSeries<TOrder>(order, datePropName, noPropName, TheYear, Series, orderType);
            return result.Item1;
        }


        // 取得下一個單號
        public virtual async Task<(string orderNo, string orderNoSeries)> GetOrderNoWithSeries<TOrder>(TOrder order, string datePropName = "OrderDate", string noPropName = "OrderNo",
            int? TheYear = null, string Series = null, string orderType = null, IServiceProvider _sp=null) where TOrder : class

        {
            var datePropInfo = order.GetType().GetProperty(datePropName);
            var noPropInfo = order.GetType().GetProperty(noPropName);

            var docCode = typeof(TOrder).Name;

            // orderType "A" with Series "X" gives "A;X", Series "X" alone gives ";X", and neither
            // gives "".
            var docSeries = orderType ?? "";

            if (!string.IsNullOrEmpty(Series))
            {
                docSeries += ";" + Series;
            }

            var doc= await this.Set<Documents>().FirstOrDefaultAsync(f=> f.DocCode == docCode);
            // docId stays -1 when no Documents row has this type's name as DocCode.
            int docId = -1;
            if(doc != null)
            {
                docId = doc.Id;
            }
            

            long _No = 0;
            // When TheYear is null the year condition becomes true and rows of any year match.
            var cache = (await GetEntitiesAsync<DocumentsMaxNo>(f => f.DocCode == docCode && f.Series == docSeries && (TheYear.HasValue? f.TheYear == TheYear:true)));
            var last = cache.FirstOrDefault();
            if (last!= null)
            {
                _No = last.MaxNo;
                if (noPropInfo != null)
                {
                    // This docSeries row only rises to the order's existing number when that
                    // parses as a long and is larger; the number returned below comes from
                    // GetCurrentLineNoAsync, not from this row.
                    if (long.TryParse(noPropInfo.GetValue(order)?.ToString(), out var orderNo) && orderNo > _No)
                    {
                        last.MaxNo = orderNo;
                    }
                }


            } else
            {
                // A new row starts at the order's current number when it parses as a long,
                // otherwise at 0.
                this.Add<DocumentsMaxNo>(new DocumentsMaxNo()
                {
                    Id = Guid.NewGuid(),
                    MaxNo = long.TryParse(noPropInfo?.GetValue(order)?.ToString(), out var orderNo) ? orderNo : 0,
                    DocCode = docCode,
                    Series = docSeries,
                    TheYear = TheYear,
                    DocumentId = docId
                    
                });


            }


          

            // The cast needs the date property to hold a non-null DateTime; without a date
            // property the current local time is used.
            DateTime searchDateTime = datePropInfo != null ? (DateTime)datePropInfo.GetValue(order) : DateTime.Now;

            var dateStr = Series;
            if (dateStr == null || dateStr.Trim() == "")
            {
                // Without a Series the prefix is the six-digit yyMMdd date; a non-blank Series is
                // used as the prefix unchanged.
                dateStr = searchDateTime.ToString("yyMMdd");

            }

            // The same-day filter as a date range on the date column, which EF Core translates to SQL;
            // a series prefix carries no date, so its numbers run on across days.
            Expression<Func<TOrder, bool>> sameDay = f => true;
            if (datePropInfo != null && string.IsNullOrWhiteSpace(Series))
            {
                var f = Expression.Parameter(typeof(TOrder), "f");
                var date = Expression.Property(f, datePropName);
                // The day bounds are embedded as constants, so the predicate's text, and with it
                // the counter's hash key, differs per day; with a non-blank Series the filter is f
                // => true whatever the Series, so all series prefixes of a type share one counter.
                sameDay = Expression.Lambda<Func<TOrder, bool>>(Expression.AndAlso(
                    Expression.GreaterThanOrEqual(date, Expression.Constant(searchDateTime.Date, date.Type)),
                    Expression.LessThan(date, Expression.Constant(searchDateTime.Date.AddDays(1), date.Type))), f);
            }
            _No = await this.GetCurrentLineNoAsync<TOrder>(sameDay);

            var _NoStr = _No.ToString().Trim();

            if (_sp != null)
            {
                _NoStr = _No.ToString();
            }

            // Example: Series "X" and a next number of 5 give ("X-5", "X").
            return ( $"{dateStr}-{_NoStr}", dateStr);
        }

        private async Task<DocumentsMaxNo> SaveDocumentsMaxNoAsync(DocumentsMaxNo record,Expression<Func<DocumentsMaxNo,bool>>cond, long _No, IServiceProvider _sp)
        {

            // The row is looked up by Id, first in the local view and then in the database; an
            // existing row has MaxNo overwritten with _No, otherwise record is added with the
            // MaxNo it already carries.
            var old = this.Set<DocumentsMaxNo>().Local.FirstOrDefault(x => x.Id == record.Id) ?? await this.Set<DocumentsMaxNo>().Where(x => x.Id == record.Id).FirstOrDefaultAsync();
            if (old != null)
            {

                old.MaxNo = _No;

                record = old;
            }
            else
            {
                // AddAsync only starts tracking the row; it is written when the context is saved.
                record = (await this.Set<DocumentsMaxNo>().AddAsync(record)).Entity;

            }

            return record;

        }

        /// <summary>
        /// Records an order number already issued: the row keyed like GetOrderNoWithSeries's
        /// docSeries rises to orderNo only when orderNo is larger, or a new row starts at orderNo,
        /// and either change waits for the caller's save.
        /// </summary>
        public virtual async Task SaveOrderNo(string docCode, long orderNo, int? TheYear = null, string Series = null, string orderType = null)
        {
            var docSeries = orderType ?? "";

            if (!string.IsNullOrEmpty(Series))
            {
                docSeries += ";" + Series;
            }

            var entity = await this.Set<Documents>().FirstOrDefaultAsync(f => f.DocCode == docCode);
            int docId = -1;

            if (entity != null)
            {
                docId = entity.Id;
            }

            long _No = 0;
            var cache = (await GetEntitiesAsync<DocumentsMaxNo>(f => f.DocCode == docCode && f.Series == docSeries && (TheYear.HasValue? f.TheYear == TheYear : true))).FirstOrDefault();
            if (cache != null)
            {
                _No = cache.MaxNo;
                if (orderNo > _No)
                {
                    cache.MaxNo = orderNo;
                }
            }
            else
            {
                this.Add<DocumentsMaxNo>(new DocumentsMaxNo()
                {
                    Id = Guid.NewGuid(),
                    MaxNo = orderNo,
                    DocCode = docCode,
                    Series = docSeries,
                    TheYear = TheYear,
                    DocumentId = docId

                });


            }

        }

        /// <summary>
        /// Replaces the members read from captured variables with their values.
        /// </summary>
        private class CapturedValues : ExpressionVisitor
        {
            protected override Expression VisitMember(MemberExpression node)
            {
                // Visiting the inner expression first resolves chains such as a captured object's
                // property step by step; without this the expression text would show only the
                // variable's name, and different captured values would share one counter.
                var inner = Visit(node.Expression);
                if (inner is ConstantExpression c && c.Value != null)
                    return Expression.Constant(node.Member is FieldInfo f ? f.GetValue(c.Value) : ((PropertyInfo)node.Member).GetValue(c.Value), node.Type);
                // Members of the lambda parameter, and static members with no inner expression,
                // are kept as expressions.
                return node.Update(inner);
            }
        }

        /// <summary>
        /// 取得正確的Id
        /// </summary>
        private string GetEntityId<T>(T entity)
        {
            // 假設 ID 是叫做 Id
            var idProp = entity.GetType().GetProperty("Id");
            // Entities without an Id property all get "" as their key.
            return idProp != null ? idProp.GetValue(entity)!.ToString() : "";
        }

        public string GetProperty<T>(T entity, string propName)
        {
            var prop = entity.GetType().GetProperty(propName);
            // A missing property gives "0", and a null value is replaced by 0 before ToString,
            // also giving "0".
            return prop != null ? (prop.GetValue(entity) ?? 0).ToString() : "0";
        }
    }
}
