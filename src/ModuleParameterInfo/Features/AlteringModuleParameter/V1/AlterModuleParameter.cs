/*
 * Changes the CanChange flag of one module parameter, chosen by its ParamId. The validator rejects
 * an empty ParamId before the handler runs. The handler loads the matching entity, throws a
 * ServiceDomainException when none exists, sets the flag and returns the entity mapped to a
 * ModuleParameterResult. Nothing else on the parameter is changed.
 */
namespace CustomSharedLib.ModuleParameterInfo.Features.AlteringModuleParameter.V1;

public record AlterModuleParameter(string ParamId, bool CanChange) : ICommand<ModuleParameterResult>;

public record AlterModuleParameterDomainEvent : ModuleParameterResult, IDomainEvent;

public class AlterModuleParameterValidator : AbstractValidator<AlterModuleParameter>
{
    public AlterModuleParameterValidator()
    {
        // NotEmpty fails for null, for an empty string and for whitespace-only text, not only for
        // null.
        RuleFor(x => x.ParamId).NotEmpty().WithMessage("{PropertyName} must not be null");
    }
}

public class AlterModuleParameterHandler
    (IDbContext context, ILogger<AlterModuleParameterHandler> logger, IMapper mapper, IModuleParameterValidation validations)
    : ICommandHandler<AlterModuleParameter, ModuleParameterResult>
{
    public async Task<ModuleParameterResult> Handle(AlterModuleParameter request, CancellationToken cancellationToken)
    {
        logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(AlterModuleParameter), request);

        // 1. Check InputModel
        Guard.Against.Null(request, nameof(request));

        // If several rows share the ParamId, only the first row returned is altered.
        var targetEntity = await context.Set<ModuleParameters>().Where(f => f.ParamId == request.ParamId).FirstOrDefaultAsync();

        if (targetEntity == null)
        {
            throw new ServiceDomainException("Not Found Record with ParamId(" + request.ParamId + ") !");
        }

        // 2. Update the entity
        targetEntity.CanChange = request.CanChange;
        // 3. Return result
        // Mapped after the update, so the result carries the new CanChange value.
        return mapper.Map<ModuleParameterResult>(targetEntity);
    }
}
