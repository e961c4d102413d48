/*
 * Defines the command for adding a module parameter, its FluentValidation rules and the handler
 * that stores it. The handler logs the request and passes further checks and entity construction
 * to the validation service. It adds and saves the entity only when that service's flag is true.
 * Both the early return and the success path map the entity to ModuleParameterResult, and on
 * success a domain event is attached after the save.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using BuildingBlocks.EFCore;
using CustomSharedLib.ModuleParameterInfo.Enums;
using CustomSharedLib.ModuleParameterInfo.Models;
using FluentValidation;
using Mapster;
using MapsterMapper;
using Microsoft.Extensions.Logging;
using static Ardalis.GuardClauses.Guard;

namespace CustomSharedLib.ModuleParameterInfo.Features.AddingModuleParameter.V1;

public partial record AddModuleParameter(
    string CategoryName,
    string Datatype,
    string ParamId,
    string ParamText,
    string ParamHint,
    string DefaultValue,
    string ParentParamId,
    string ValidationLevel,
    string LookupSource,
    string OptionSourceDocType,
    int CategorySortNo,
    int SortNo,
    double? MinValue,
    double? MaxValue,
    ParameterLevel ParameterLevel,
    List<ParamOptions> Options,
    Dictionary<string,string> CustomFields,
    Dictionary<string, CommonPropFilterItemDto> LookupFilters
    ) : ICommand<ModuleParameterResult>,IInternalCommand
{
    /// <summary>
    /// Each command instance gets a new Guid unless the caller assigns one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
}

/// <summary>
/// Derives from ModuleParameterResult, so Mapster can fill it from the same entity.
/// </summary>
public record ModuleParameterAddedDomainEvent() : ModuleParameterResult(), IDomainEvent;

public class AddModuleParameterValidator : AbstractValidator<AddModuleParameter>
{
    public AddModuleParameterValidator()
    {
        // NotEmpty rejects empty and whitespace strings as well as null.
        RuleFor(x => x.CategoryName).NotEmpty().WithMessage("{PropertyName} must not be null");
        RuleFor(x => x.Datatype).NotEmpty().WithMessage("{PropertyName} must not be null");
        RuleFor(x => x.ParamId).NotEmpty().WithMessage("{PropertyName} must not be null");
        RuleFor(x => x.ParamText).NotEmpty().WithMessage("{PropertyName} must not be null");
    }
}


public class AddModuleParameterHandler(IDbContext context, ILogger<AddModuleParameterHandler> logger, IMapper mapper, IModuleParameterValidation validation) : ICommandHandler<AddModuleParameter, ModuleParameterResult>
{
    public async Task<ModuleParameterResult> Handle(AddModuleParameter request, CancellationToken cancellationToken)
    {
        logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(AddModuleParameter), request);

        Against.Null(request);

        var result = await validation.AddValidation(request, cancellationToken);
        // A false flag means nothing is stored, but the caller still receives the entity mapped to
        // a result.
        if (!result.ValidationErrorResult)
        {
            return mapper.Map<ModuleParameterResult>(result.moduleParameters);
        }

        var moduleParameters = result.moduleParameters;

        context.Set<ModuleParameters>().Add(moduleParameters);

        // CancellationToken.None means this save does not observe the request's cancellation
        // token.
        await context.SaveChangesAsync(CancellationToken.None);

        // raise a created domain event
        var eventMsg = mapper.Map<ModuleParameterAddedDomainEvent>(moduleParameters);

        // The event is attached to the entity only after the save has completed.
        moduleParameters.AddDomainEvent(eventMsg);

        return mapper.Map<ModuleParameterResult>(moduleParameters);
    }
}
