/*
 * Integration event shape reused as a domain event, which the acknowledgement handler dispatches.
 */
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations;

namespace CustomSharedLib.WarningIgnoreInfo.Features.AddingWarningIgnore.V1;

public record WarningIgnoreDomainEvent: WarningIgnoreIntegrationEvent, IDomainEvent
{
}
