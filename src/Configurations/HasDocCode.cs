/*
 * Reads the DocCodeAttribute on TEntity by reflection and returns its Name, or "UNKNOWN" when
 * TEntity has none.
 */
namespace CustomSharedLib.Configurations
{
    public interface IHasDocCode<TEntity>
    {
        /// <summary>
        /// Default interface member, used only by implementers without their own DocCode; the
        /// record below supplies its own.
        /// </summary>
        string DocCode
        {
            get
            {
                var type = typeof(TEntity);
                var docCodeAttribute = Attribute.GetCustomAttribute(type, typeof(DocCodeAttribute)) as DocCodeAttribute;
                return docCodeAttribute?.Name ?? "UNKNOWN";
            }
        }
    }

    public record HasDocCode<TEntity> : IHasDocCode<TEntity>
    {
        public string DocCode
        {
            get
            {
                var type = typeof(TEntity);
                var docCodeAttribute = Attribute.GetCustomAttribute(type, typeof(DocCodeAttribute)) as DocCodeAttribute;
                return docCodeAttribute?.Name ?? "UNKNOWN";
            }
        }
    }


}
