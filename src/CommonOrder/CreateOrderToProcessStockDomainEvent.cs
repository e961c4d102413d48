/*
 * Reuses the warehouse stock integration event as a domain event by also implementing
 * IDomainEvent.
 */
using BuildingBlocks.Core.Event;
using BuildingBlocks.ServiceContracts.IntegrationEvents.LordezoWarehouse;

namespace CustomSharedLib.CommonOrder;

public record CreateOrderToProcessStockDomainEvent : CreateOrderToProcessStockIntegrationEvent, IDomainEvent;
