/*
 * Rejects file edits on records whose approval state forbids them. ValidateEditRecordFile first
 * requires a Documents row with the given doc code. It then searches the EF model for an entity
 * type that derives from HasApproval and whose DocCode attribute name matches. If one is found, it
 * loads the record by Id through the generic CheckRecordExistsAsync, which is called by reflection
 * because the entity type is known only at runtime. An unmatched entity type or a missing record
 * passes without error.
 */
using System.Linq.Expressions;
using System.Reflection;
using BuildingBlocks.Exceptions;
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DocumentFileInfo.Models;
using CustomSharedLib.OrdersHasApproval.Models;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;

namespace CustomSharedLib.DocumentFileInfo.Features;

public record DocumentFileService<TDbContext> : IDocumentFileService
    where TDbContext : CustomSharedDbContext
{
    private readonly TDbContext _context;
    private readonly IMapper _mapper;

    public DocumentFileService(TDbContext context, IMapper mapper)
    {
        _context = context;
        _mapper = mapper;
    }

    /// <summary>
    /// Returns normally when edits are allowed and throws ValidationException otherwise.
    /// </summary>
    public async Task ValidateEditRecordFile(string DocCode, Guid RecordId)
    {
        var document = await _context.Set<Documents>()
            .Where(f => f.DocCode == DocCode)
            .FirstOrDefaultAsync();

        if (document == null)
        {
            throw new ValidationException("Invalid Doc code");
        }

        var entities = _context.Model.GetEntityTypes()
            .Where(entityType =>
                typeof(HasApproval).IsAssignableFrom(entityType.ClrType)) // Filter entities with HasApproval
            .ToList();

        // Find the entity with the matching DocCode
        var entityType = entities
            .FirstOrDefault(entityType =>
                entityType.ClrType.GetCustomAttributes<DocCodeAttribute>()
                    .FirstOrDefault()?.Name == DocCode);

        // A doc code that exists in Documents but has no matching approval-aware entity is
        // accepted without further checks.
        if (entityType == null)
        {
            return;
        }

        // Invoke returns the Task as an object, so the cast restores its type and lets it be
        // awaited.
        var approval = await (Task<HasApproval?>)typeof(DocumentFileService<TDbContext>)
            .GetMethod(nameof(CheckRecordExistsAsync), System.Reflection.BindingFlags.NonPublic |
                                                       System.Reflection.BindingFlags.Instance)!
            .MakeGenericMethod(entityType.ClrType)
            .Invoke(this, [entityType.ClrType, RecordId])!;

        if (approval != null)
        {
            // Example: SentToApprove true with IsApproved false still throws, while a null flag is
            // not equal to true and does not block.
            if (approval.SentToApprove == true ||
                approval.IsApproved == true)
            {
                throw new ValidationException("Could not edit files for approver/under approving record");
            }
            if (approval.IsClosed == true)
            {
                throw new ValidationException("Could not edit files for closed record");
            }
        }
    }


    private async Task<HasApproval?> CheckRecordExistsAsync<TEntity>(Type entityType, Guid recordId)
        where TEntity : class
    {
        var dbSet = _context.Set<TEntity>();

        // EF.Property reads the Id column by name, so one query works for any entity type without
        // a compile-time Id member.
        Expression<Func<TEntity, bool>> lambda =
            x => EF.Property<Guid>(x, "Id") == recordId;

        var entity = await dbSet.FirstOrDefaultAsync(lambda);

        // Returns null when no row matches, and also when the entity is not a HasApproval.
        return entity as HasApproval;
    }

}
