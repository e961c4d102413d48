/*
 * Finds an approval record by id, maps it to a result, and marks the entity for removal in the EF
 * Core context. A missing id raises a validation error.
 */
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.DeletingApprovalMatrix.V1;

public class DeleteApprovalMatrixHandler : ICommandHandler<DeleteApprovalMatrix, ApprovalMatrixResult>
{

    private readonly IDbContext _context;
    private readonly ILogger<DeleteApprovalMatrixHandler> _logger;
    private readonly IMapper _mapper;

    public DeleteApprovalMatrixHandler
    (
        IDbContext context
        , ILogger<DeleteApprovalMatrixHandler> logger
        , IMapper mapper
    )
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    public async Task<ApprovalMatrixResult> Handle(DeleteApprovalMatrix request, CancellationToken cancellationToken)
    {

        Guard.Against.Null(request, nameof(request));

        // Searches the ApprovalModels set for the first match on Id. It yields null when nothing
        // matches.
        var EntityFounded = await _context.Set<ApprovalModels>().FirstOrDefaultAsync(f => f.Id == request.id);

        if ( EntityFounded == null )
        {
            // An unknown id throws instead of returning an empty result, so callers see a failure.
            throw new ValidationException($@"Record is not found ");
        }

        // The mapping runs before Remove, so the result holds the record's values as they were.
        var ReturnedResult = _mapper.Map<ApprovalMatrixResult>(EntityFounded);

// Remove only marks the tracked entity as deleted. The row leaves the database when the context's
// changes are saved.
_context.Set<ApprovalModels>().Remove(EntityFounded);


        return _mapper.Map<ApprovalMatrixResult>(ReturnedResult);
    }

}
