/*
 * SetValueParam carries a module name, id and value, all as strings. The validator declares no
 * rules, so every command passes validation.
 */
using FluentValidation;
using System.Text.Json.Serialization;

namespace CustomSharedLib.ModuleParameterInfo.Features.SettingValueModuleParameter.V1;

public record SetValueParam
{
    public string ModuleName { get; set; }
    public string Id { get; set; }
    public string TheValue { get; set; }   

}

public class SetValueModuleParameterValidator : AbstractValidator<SetValueModuleParameter>
{
    public SetValueModuleParameterValidator()
    {
    }
}
