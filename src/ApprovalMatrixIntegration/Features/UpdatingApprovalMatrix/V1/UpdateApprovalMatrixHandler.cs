/*
 * Update handler that loads the tracked approval matrix row, merges non-null request fields over
 * it, and writes the merged values back through change tracking. It then checks the amount, raises
 * an update event and returns the mapped merged record.
 */
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using Microsoft.EntityFrameworkCore;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.UpdatingApprovalMatrix.V1;

public class UpdateApprovalMatrixHandler(IDbContext context, ILogger<UpdateApprovalMatrixHandler> logger, IMapper mapper)
    : ICommandHandler<UpdateApprovalMatrix, ApprovalMatrixResult>
{
    public async Task<ApprovalMatrixResult> Handle(UpdateApprovalMatrix request, CancellationToken cancellationToken)
    {
        logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(UpdateApprovalMatrix), request);

        Guard.Against.Null(request);

        var entity = await context.Set<ApprovalModels>().FindAsync(
            [request.Id], cancellationToken
        );

        if(entity == null)
        {
            throw new ServiceDomainException($"Not Found Record with id({request.Id}) !")
            {
                Errors = new Dictionary<string, string[]>() { { "Id", [$"Not Found Record with id({request.Id}) !"] } }
            };
        }

        // Each null request field keeps the stored value, e.g. a null Subject leaves the old
        // subject while a given Amount replaces it.
        var newApprovalMatrix = entity with
        {
            ApprovalDefinitionId = request.ApprovalDefinitionId  ?? entity.ApprovalDefinitionId,
            Subject = request.Subject  ?? entity.Subject,
            Details = request.Details  ?? entity.Details,
            Amount = request.amount ?? entity.Amount,
            IsEnabled = request.isEnabled ?? entity.IsEnabled,
            Url = request.Url ?? entity.Url,
            Notes = request.Notes ?? entity.Notes,
        };

        context.Set<ApprovalModels>().Entry(entity).CurrentValues.SetValues(newApprovalMatrix );
        
        // The check uses the merged value, so a negative stored Amount also fails when the request
        // omits amount.
        if (newApprovalMatrix.Amount < 0)
        {
           throw new ValidationException($"Invalid Amount ({newApprovalMatrix.Amount})", StatusCodes.Status400BadRequest);
        }

        // set domain events and return result
        var evtData = mapper.Map<ApprovalMatrixUpdatedDomainEvent>(newApprovalMatrix);

        // The event is built from the merged record but attached to the tracked entity, not the
        // copy.
        entity.AddDomainEvent(evtData);

        return mapper.Map<ApprovalMatrixResult>(newApprovalMatrix);
    }
}
