// Stand-in for the maker's private framework BuildingBlocks.Persistence: the base of the library's EF configurations.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Newtonsoft.Json;

namespace BuildingBlocks.Persistence.EfConfig
{
    public abstract class DomainEfConfigBase<T> : IEntityTypeConfiguration<T> where T : class
    {
        /// <summary>Key Id; dictionary properties (custom fields, lookup filters) are stored as JSON text.</summary>
        public virtual void Configure(EntityTypeBuilder<T> builder)
        {
            if (typeof(T).GetProperty("Id") != null) builder.HasKey("Id");
            foreach (var prop in typeof(T).GetProperties().Where(p => p.CanWrite && p.PropertyType.IsGenericType
                         && p.PropertyType.GetGenericTypeDefinition() == typeof(Dictionary<,>)
                         && !p.IsDefined(typeof(System.ComponentModel.DataAnnotations.Schema.NotMappedAttribute), true)))
            {
                var convert = typeof(DomainEfConfigBase<T>).GetMethod(nameof(JsonProperty), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                    .MakeGenericMethod(prop.PropertyType);
                convert.Invoke(null, new object[] { builder, prop.Name });
            }
        }

        private static void JsonProperty<TProp>(EntityTypeBuilder<T> builder, string name) where TProp : class =>
            builder.Property<TProp>(name).HasConversion(v => JsonConvert.SerializeObject(v), s => s == null ? null : JsonConvert.DeserializeObject<TProp>(s));
    }
}
