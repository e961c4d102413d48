/*
 * Updates the value and custom fields of one stored module parameter. The handler loads the row by
 * Id and rejects a missing row or one marked unchangeable. It builds a modified copy and writes
 * the copy's values onto the tracked entity, so the context sees the change. It then attaches a
 * mapped domain event to the copy and returns the copy mapped to a result.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using CustomSharedLib.ModuleParameterInfo.Models;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.ModuleParameterInfo.Features.UpdatingModuleParameter.V1;

public class UpdateModuleParameterHandler : ICommandHandler<UpdateModuleParameter, ModuleParameterResult>
{
    private readonly IDbContext _context;
    private readonly ILogger<UpdateModuleParameterHandler> _logger;
    private readonly IMapper _mapper;
    private readonly IModuleParameterValidation _validations;

    public UpdateModuleParameterHandler(IDbContext context, ILogger<UpdateModuleParameterHandler> logger
        , IMapper mapper, IModuleParameterValidation validations)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        _validations = validations;
    }

    public async Task<ModuleParameterResult> Handle(UpdateModuleParameter request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(UpdateModuleParameter), request);

        Guard.Against.Null(request, nameof(request));
        var entity = await _context.Set<ModuleParameters>().Where(f => f.Id == request.Id).FirstOrDefaultAsync();

        if (entity == null)
            throw new ServiceDomainException($"Not Found Record with Id({request.Id}) !");

        // Rows with CanChange false are locked, and the exception names their ParamText.
        if (!entity.CanChange)
            throw new ServiceDomainException($"Could not change value of Parameter ({entity.ParamText}) !");

        // `with` makes a new record. When the request's CustomFields is null, the stored
        // dictionary is kept, so omitting it never clears existing fields.
        var updated = entity with { TheValue = request.TheValue, CustomFields = (request.CustomFields ?? entity.CustomFields) };
        // SetValues copies every property of `updated` onto the tracked `entity`, and the context
        // then marks the differing properties as modified.
        _context.Set<ModuleParameters>().Entry(entity).CurrentValues.SetValues(updated);

        var domainEvent = _mapper.Map<UpdateModuleParameterDomainEvent>(updated);

        // The event is attached to `updated`, the same object that is mapped into the returned
        // result.
        updated.AddDomainEvent(domainEvent);

        return _mapper.Map<ModuleParameterResult>(updated);
    }
}
