/*
 * Takes the finance integration event's record shape and marks it IDomainEvent, so the same data
 * can be raised as a domain event.
 */
using BuildingBlocks.Core.Event;
using BuildingBlocks.ServiceContracts.IntegrationEvents.GarbedexFinanceIntegration;

namespace CustomSharedLib.FinanceIntegrationConfigs;

public record OrderToProcessFinanceDomainEvent
    : CreateOrderToProcessFinanceIntegrationEvent, IDomainEvent;
