/*
 * Entity that records a consumed event's id, the id of the record it produced, and a flag. Static
 * helpers save, look up, test for and delete these rows through an IDbContext.
 */
using BuildingBlocks.Core.Model;
using BuildingBlocks.EFCore;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;

namespace CustomSharedLib.ConsumeEvents.Models
{
    public record ConsumedEvents : Aggregate<Guid>
    {
        [MaxLength(255)]
        public string? eventId { get; set; }

        [MaxLength(255)]
        public string? recordId { get; set; }

        [MaxLength(255)]
        public string? flag { get; set; }


        public static async Task<ConsumedEvents> Save(ConsumedEvents consumedEvents, IDbContext _context)
        {
            // SaveChangesAsync commits every pending change in the context, not only this row.
            var consumedEvent = _context.Set<ConsumedEvents>().Add(consumedEvents).Entity;
            await _context.SaveChangesAsync();
            return consumedEvent;
        }


        public static async Task<bool> Delete(string recordId, string flag, IDbContext _context)
        {
            // An empty flag matches any row. Otherwise the stored flag is lowercased and compared
            // with flag as passed, so a flag with capitals never matches. Only the first match is
            // removed, and true is returned either way.
            var consumedEvent = await _context.Set<ConsumedEvents>().Where(f => f.recordId == recordId && (!string.IsNullOrEmpty(flag) ? (f.flag ?? "").ToLower().Equals(flag) : true)).FirstOrDefaultAsync();
            if (consumedEvent != null)
            {
                _context.Set<ConsumedEvents>().Remove(consumedEvent);
                await _context.SaveChangesAsync();
            }
            return true;
        }

        public static async Task<ConsumedEvents> GetConsumedEvent(string recordId, IDbContext _context)
        {
            // Returns null when no row has this recordId.
            return await _context.Set<ConsumedEvents>().Where(f => f.recordId == recordId).FirstOrDefaultAsync();
        }

        public static bool ConsumedEventRecordExists(string recordId, string flag, IDbContext _context)
        {
            return _context.Set<ConsumedEvents>().Where(f => f.recordId == recordId && (!string.IsNullOrEmpty(flag) ? (f.flag ?? "").ToLower().Equals(flag) : true)).Any();
        }
    }
}
