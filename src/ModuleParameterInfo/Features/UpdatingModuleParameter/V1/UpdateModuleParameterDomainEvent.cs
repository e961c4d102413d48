/*
 * Domain event record that reuses every ModuleParameterResult field.
 */
using BuildingBlocks.Core.Event;

namespace CustomSharedLib.ModuleParameterInfo.Features.UpdatingModuleParameter.V1;


public record UpdateModuleParameterDomainEvent() : ModuleParameterResult, IDomainEvent;
