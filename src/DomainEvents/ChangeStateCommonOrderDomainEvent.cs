/*
 * Builds an order change-of-state event from an order record. Both GetDomainEvent overloads follow
 * the same steps: they start from GetNewInstance and copy the module, model, movement type and
 * operation type onto it. They then copy the record id, full number, total amount and currency,
 * map the record's StateId text to an EnumOperationState, and set the correlation id last. One
 * overload reads a CommonOrderResult wrapper whose amounts sit under AmountDetails. The other
 * reads the entity itself and can fill the sub-correlation ids from the record's source record id.
 */
using BuildingBlocks.Core.Event;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Dtos;
using CustomSharedLib.OrdersHasApproval.Models;

namespace CustomSharedLib.DomainEvents;

/// <summary>
/// The type takes its payload fields from CommonOrderChangeStateIntegrationEvent and adds the
/// IDomainEvent marker plus the static factory methods below.
/// </summary>
public record ChangeStateCommonOrderDomainEvent : CommonOrderChangeStateIntegrationEvent, IDomainEvent
{
    /// <summary>
    /// Creates an event whose extraFields and items start as empty collections rather than null, so
    /// a caller that only sets scalar fields still gets usable collections.
    /// </summary>
    public static ChangeStateCommonOrderDomainEvent GetNewInstance()
    {
        return new ChangeStateCommonOrderDomainEvent
        {
            extraFields = new Dictionary<string, string?>(),
            items = new List<OrderOperationItemIntegrationDto>()
        };
    }

    /// <summary>
    /// The amounts come from record.AmountDetails, not from the record itself, and
    /// SubCorrelationalIds is stored exactly as passed, so it stays null when omitted.
    /// </summary>
    public static ChangeStateCommonOrderDomainEvent GetDomainEvent<TEntity>(CommonOrderResult<TEntity> record,
        EnumOrderModule orderModule,
        EnumOrderSourceModel operationModel,
        EnumOrderMovementType movementType,
        EnumOperationType operationType,
        Dictionary<string, string?>? extraFields = null, 
        List<Guid>? subCorrelationalIds = null, List<OrderOperationItemIntegrationDto>? items = null)
        where TEntity : OrderWithAmountHeaderBase
    {
        var result = GetNewInstance();
        result.orderModule = orderModule;
        result.orderModel = operationModel;
        result.movementType = movementType;
        result.operationType = operationType;
        result.operationRecordId = record.Id.ToString();
        result.operationRecordNo = record.FullNo;
        result.TotalAmount = record.AmountDetails.TotalAmount;
        result.CurrencyId = record.AmountDetails.CurrencyId;
        result.SubCorrelationalIds = subCorrelationalIds;

        // extraFields is stored as passed and replaces the empty dictionary from GetNewInstance,
        // so it is null when the caller leaves it out.
        result.extraFields = extraFields;
        // Unlike extraFields, a missing items list is replaced by a new empty list.
        result.items = items ?? new List<OrderOperationItemIntegrationDto>();

        // Matching is exact and case-sensitive on the text, so "Under Approving" with its space
        // maps to UnderApproving. Any StateId not listed, including null, leaves
        // operationRecordState as it was on the new instance.
        switch (record.StateId)
        {
            case "Released":
            {
                result.operationRecordState = EnumOperationState.Released;
                break;
            }
            case "Approved":
            {
                result.operationRecordState = EnumOperationState.Approved;
                break;
            }
            case "Rejected":
            {
                result.operationRecordState = EnumOperationState.Rejected;
                break;
            }
            case "Confirmed":
            {
                result.operationRecordState = EnumOperationState.Confirmed;
                break;
            }
            case "Draft":
            {
                result.operationRecordState = EnumOperationState.Draft;
                break;
            }
            case "Under Approving":
            {
                result.operationRecordState = EnumOperationState.UnderApproving;
                break;
            }
            case "Cancelled":
            {
                result.operationRecordState = EnumOperationState.Cancelled;
                break;
            }
            case "Closed":
            {
                result.operationRecordState = EnumOperationState.Closed;
                break;
            }
        }

        // Falls back to the record id when no correlation id is set. For example, a record with Id
        // 7f3c… and a null CorrelationalId gets CorrelationalId "7f3c…".
        result.CorrelationalId = record.CorrelationalId ?? record.Id.ToString();
        return result;
    }

    /// <summary>
    /// This overload reads TotalAmount and CurrencyId directly from the entity.
    /// </summary>
    public static ChangeStateCommonOrderDomainEvent GetDomainEvent<TEntity>(TEntity record,
        EnumOrderModule orderModule,
        EnumOrderSourceModel operationModel,
        EnumOrderMovementType movementType,
        EnumOperationType operationType, 
        Dictionary<string, string?>? extraFields = null, 
        List<Guid>? subCorrelationalIds = null,
        List<OrderOperationItemIntegrationDto>? items = null)

        where TEntity : OrderWithAmountHeaderBase
    {
        var result = GetNewInstance();
        result.orderModule = orderModule;
        result.orderModel = operationModel;
        result.movementType = movementType;
        result.operationType = operationType;
        result.operationRecordId = record.Id.ToString();
        result.operationRecordNo = record.FullNo;
        result.SubCorrelationalIds = subCorrelationalIds;
        result.TotalAmount = record.TotalAmount;
        result.CurrencyId = record.CurrencyId;
        // A SubCorrelationalIds list the caller passed always wins. Only when it is null and
        // SourceRecordId has text does the source record become the single sub-correlation id.
        if (subCorrelationalIds == null  && !string.IsNullOrEmpty(record.SourceRecordId))
        {
            result.SubCorrelationalIds = new List<Guid>();
            // The string source id is converted to a Guid and unwrapped with Value before it is
            // added.
            result.SubCorrelationalIds.Add(record.SourceRecordId.ToGuidOrNull().Value);
        }    
        result.extraFields = extraFields;
        result.items = items ?? new List<OrderOperationItemIntegrationDto>();

        // The mapping here is the same as in the other overload. Unmatched states leave
        // operationRecordState untouched.
        switch (record.StateId)
        {
            case "Released":
            {
                result.operationRecordState = EnumOperationState.Released;
                break;
            }
            case "Approved":
            {
                result.operationRecordState = EnumOperationState.Approved;
                break;
            }
            case "Rejected":
            {
                result.operationRecordState = EnumOperationState.Rejected;
                break;
            }
            case "Confirmed":
            {
                result.operationRecordState = EnumOperationState.Confirmed;
                break;
            }
            case "Draft":
            {
                result.operationRecordState = EnumOperationState.Draft;
                break;
            }
            case "Under Approving":
            {
                result.operationRecordState = EnumOperationState.UnderApproving;
                break;
            }
            case "Cancelled":
            {
                result.operationRecordState = EnumOperationState.Cancelled;
                break;
            }
            case "Closed":
            {
                result.operationRecordState = EnumOperationState.Closed;
                break;
            }
        }

        result.CorrelationalId = record.CorrelationalId ?? record.Id.ToString();
        return result;
    }
}
