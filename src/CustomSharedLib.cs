/*
 * Converts domain events raised in this library into integration events for other services, and
 * declares an empty root class. MapToIntegrationEvent matches the event's runtime type against six
 * domain event types. Most matches pass the whole event to the integration event's constructor;
 * the warning-ignore event has four properties copied by name, and the approval instance event is
 * split into ten positional arguments. Any other event maps to null, and both MapToInternalCommand
 * overloads always return null.
 */
using BuildingBlocks.Core;
using BuildingBlocks.Core.Event;
using CustomSharedLib.ApprovalMatrixIntegration;

namespace CustomSharedLib;

public class CustomSharedLibRoot
{
    public CustomSharedLibRoot()
    {
    }
}


public class CustomLibEventMapper : IEventMapper
{
    public IIntegrationEvent MapToIntegrationEvent(IDomainEvent @event)
    {
        // Arms are tried in order and the first match wins; the discard arm gives null for every
        // unlisted event type, so a null result means this mapper has no integration counterpart
        // for the event.
        return @event switch
        {
            WarningIgnoreInfo.Features.AddingWarningIgnore.V1.WarningIgnoreDomainEvent e =>
               new BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.WarningIgnoreIntegrationEvent()
               {
                   ModelName = e.ModelName,
                   TransactionId = e.TransactionId,
                   TheValue = e.TheValue,
                   OtherDetails = e.OtherDetails
               }
            ,
            CommonOrder.CreateOrderToProcessStockDomainEvent e =>
            new BuildingBlocks.ServiceContracts.IntegrationEvents.LordezoWarehouse.CreateOrderToProcessStockIntegrationEvent(e)
            ,
            DomainEvents.CommonOrderOperationDomainEvent e =>
            new BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.OrderOperationIntegrationEvent(e)
            ,
            DomainEvents.ChangeStateCommonOrderDomainEvent e =>
            new BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.CommonOrderChangeStateIntegrationEvent(e)
            ,
            FinanceIntegrationConfigs.OrderToProcessFinanceDomainEvent e =>
            new BuildingBlocks.ServiceContracts.IntegrationEvents.GarbedexFinanceIntegration.CreateOrderToProcessFinanceIntegrationEvent(e)
            ,
            ApprovalMatrixIntegration.CreateRequestForApprovalInstanceDomainEvent e => new BuildingBlocks.ServiceContracts.IntegrationEvents.WorkflowService.ApprovalInstances.RequestForApprovalInstanceCreatedIntegrationEvent(
                 e.Id, e.ApprovalDefinitionId, e.ModuleName, e.ModelName, e.RecordId, e.Context, e.Subject, e.Details, e.Url, e.Name)
            ,            
            _ => null
        };

    }

    /// <summary>
    /// Returns null for every domain event, so this mapper never produces an internal command from
    /// one.
    /// </summary>
    public IInternalCommand MapToInternalCommand(IDomainEvent @event)
    {
        return null;
    }

    /// <summary>
    /// Returns null for every integration event as well.
    /// </summary>
    public IInternalCommand MapToInternalCommand(IIntegrationEvent @event)
    {
        return null;
    }
}
