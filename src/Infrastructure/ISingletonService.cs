/*
 * Keeps an in-memory list of Documents rows and makes order-number generation run one caller at a
 * time. InitialService loads every Documents row from the given context. GetDocuments returns that
 * list, and it is null until InitialService has run. GetOrderNo waits on a one-slot semaphore
 * before calling GetOrderNoWithSeries, so callers sharing this instance take turns.
 */
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentDictionaryInfo.Models;
#nullable disable
namespace CustomSharedLib.Infrastructure
{
    public interface ISingletonService
    {
        Task<(string orderNo, string orderNoSeries)> GetOrderNo<T>(CustomSharedDbContext _context, T order
            , string datePropName = "OrderDate", string noPropName = "OrderNo", int? TheYear = null, string Series = null, string orderType = null) where T : class;

        Task InitialService(CustomSharedDbContext _context);

        List<Documents> GetDocuments();

        /// <summary>
        /// A default interface member, so it is reachable only through an ISingletonService
        /// reference, not through SingletonService itself.
        /// </summary>
        public List<Documents> Documents => this.GetDocuments();
    }

    public record SingletonService : ISingletonService
    {
        private readonly IServiceProvider _sp;

        List<Documents>? _documents { get; set; }
        /// <summary>
        /// A count of 1 makes this an async mutex for every caller of this instance.
        /// </summary>
        readonly SemaphoreSlim _getNoLock = new(1, 1);
        public SingletonService(IServiceProvider serviceProvider)
        {
            _sp = serviceProvider;
        }
        public async Task InitialService(CustomSharedDbContext _context)
        {
            // Each call replaces the whole cached list.
            _documents = await _context.Set<Documents>().ToListAsync();
        } 
        public async Task<(string orderNo, string orderNoSeries)> GetOrderNo<T>(CustomSharedDbContext _context, T order
            , string datePropName = "OrderDate", string noPropName = "OrderNo", int? TheYear = null, string Series = null, string orderType = null) where T : class
        {
            try
            {
                await _getNoLock.WaitAsync();
                return await _context.GetOrderNoWithSeries<T>(order
            , datePropName, noPropName, TheYear, Series, orderType);
            }
            catch (Exception err)
            {
                // Only the message is kept; the original exception type and stack trace are lost.
                throw new InternalServerException(err.Message);
            }
            finally
            {
                _getNoLock.Release();
            }
        }

        public List<Documents> GetDocuments() { return _documents; }

    }

}
