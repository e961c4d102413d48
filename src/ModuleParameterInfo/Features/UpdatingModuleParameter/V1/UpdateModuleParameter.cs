/*
 * Declares the update command: target Id, the new value and optional custom fields. Its validator
 * checks only the Id.
 */
using BuildingBlocks.Core.CQRS;
using FluentValidation;

namespace CustomSharedLib.ModuleParameterInfo.Features.UpdatingModuleParameter.V1;

public record UpdateModuleParameter(Guid Id, string TheValue, Dictionary<string, string>? CustomFields) : ICommand<ModuleParameterResult>;

public class UpdateModuleParameterValidator : AbstractValidator<UpdateModuleParameter>
{
    public UpdateModuleParameterValidator()
    {
        // For a Guid, NotEmpty rejects Guid.Empty, so the all-zero id fails.
        RuleFor(c => c.Id).NotEmpty().WithMessage("{PropertyName} must not be null");
    }
}
