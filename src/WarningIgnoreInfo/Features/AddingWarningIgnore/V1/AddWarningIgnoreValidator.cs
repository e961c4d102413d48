/*
 * Declares no rules, so every AddWarningIgnore command passes validation.
 */
using FluentValidation;

namespace CustomSharedLib.WarningIgnoreInfo.Features.AddingWarningIgnore.V1;

public class AddWarningIgnoreValidator : AbstractValidator<AddWarningIgnore>
{
    public AddWarningIgnoreValidator()
    {
    }
}
