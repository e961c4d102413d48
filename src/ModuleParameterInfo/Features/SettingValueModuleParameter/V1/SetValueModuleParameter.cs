/*
 * Declares the command that carries a batch of value assignments, and its domain event, which is
 * also a ModuleParameterResult.
 */
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using System.Text.Json.Serialization;

namespace CustomSharedLib.ModuleParameterInfo.Features.SettingValueModuleParameter.V1;

public record SetValueModuleParameter(List<SetValueParam> Items) : ICommand<ModuleParameterResult>;


public record SetValueModuleParameterDomainEvent() : ModuleParameterResult, IDomainEvent;
