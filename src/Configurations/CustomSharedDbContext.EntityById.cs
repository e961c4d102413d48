namespace CustomSharedLib.Configurations
{
    public abstract partial class CustomSharedDbContext
    {
        /// <summary>
        /// Loads an entity by its key from the database.
        /// </summary>
        protected static Func<CustomSharedDbContext, TId, Task<T>> _entityById<T, TId>() where T : Aggregate<TId>
            => (context, id) => context.Set<T>().FindAsync(id).AsTask();

        protected static Func<CustomSharedDbContext, Guid, Task<T>> _entityById<T>() where T : Aggregate<Guid>
            => (context, id) => context.Set<T>().FirstOrDefaultAsync(e => e.Id == id);
    }
}
