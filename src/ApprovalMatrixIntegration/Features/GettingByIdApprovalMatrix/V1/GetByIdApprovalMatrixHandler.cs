/*
 * Query handler that loads one approval matrix row by primary key through the db context and maps
 * it to ApprovalMatrixResult. A missing row becomes a NotFoundException carrying status 404 rather
 * than a null result, so callers get either a mapped record or an exception.
 */
using BuildingBlocks.Exceptions;
using Microsoft.EntityFrameworkCore;
using CustomSharedLib.ApprovalMatrixIntegration.Models;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingByIdApprovalMatrix.V1;

public class GetByIdApprovalMatrixHandler(
    IDbContext context,
    ILogger<GetByIdApprovalMatrixHandler> logger,
    IMapper mapper)
    : IQueryHandler<GetByIdApprovalMatrix, ApprovalMatrixResult>
{
    public async Task<ApprovalMatrixResult> Handle(GetByIdApprovalMatrix request, CancellationToken cancellationToken)
    {
        logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetByIdApprovalMatrix), request);

        Guard.Against.Null(request);
        
        var result = await context.Set<ApprovalModels>().FindAsync(request.Id);
        if (result == default)
        {
            throw new NotFoundException("RECORD NOT FOUND " + request.Id, StatusCodes.Status404NotFound);
        }

        return mapper.Map<ApprovalMatrixResult>(result);
    }
}
