/*
 * Builds order-operation events that carry an order's identity, amount, state and correlation
 * data, from a CommonOrderResult wrapper, an order header entity or an untyped warehouse record.
 * Each factory starts from GetNewInstance and copies in the classification enums and record
 * fields. It then maps the record's string state id onto EnumOperationState through the same
 * eight-case switch. When the record has no correlation id, its own id is used instead; the entity
 * and warehouse factories can also derive one sub-correlation id from the record's source id.
 */
using BuildingBlocks.Core.Event;
using BuildingBlocks.Core.Model;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.Constants;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Dtos;
using CustomSharedLib.OrdersHasApproval.Models;
using System;
using System.Collections.Generic;

namespace CustomSharedLib.DomainEvents;

/// <summary>
/// As a record deriving from OrderOperationIntegrationEvent and implementing IDomainEvent, one
/// object holds the integration payload and is also typed as a domain event.
/// </summary>
public record CommonOrderOperationDomainEvent() : OrderOperationIntegrationEvent, IDomainEvent
{
    public static CommonOrderOperationDomainEvent GetNewInstance()
    {
        // The factories assign extraFields straight from their argument, so passing null replaces
        // this empty dictionary with null; items, by contrast, always fall back to an empty list.
        return new CommonOrderOperationDomainEvent()
        {
            extraFields = new Dictionary<string, string>(),
            items = new List<OrderOperationItemIntegrationDto>()
        };
    }

    /// <summary>
    /// Amounts come from AmountDetails on the wrapper, and only this overload sets OrderDate and
    /// accepts a state override.
    /// </summary>
    public static CommonOrderOperationDomainEvent GetDomainEvent<TEntity>(
        CommonOrderResult<TEntity> record,
        EnumOrderModule orderModule,
        EnumOrderSourceModel operationModel,
        EnumOrderMovementType movementType,
        EnumOperationType operationType,
        Dictionary<string, string> extraFields = null,
        List<Guid> subCorrelationalIds = null,
        List<OrderOperationItemIntegrationDto> items = null,
        string state = null
        )
        where TEntity : OrderWithAmountHeaderBase
    {
        var instance = GetNewInstance();
        instance.orderModule = orderModule;
        instance.orderModel = operationModel;
        instance.movementType = movementType;
        instance.operationType = operationType;

        instance.operationRecordId = record.Id.ToString();
        instance.operationRecordNo = record.FullNo;

        instance.TotalAmount = record.AmountDetails.TotalAmount;
        instance.CurrencyId = record.AmountDetails.CurrencyId;


        // Sub-correlation ids are copied as given; unlike the other factories, this one never
        // derives them from a source record.
        instance.SubCorrelationalIds = subCorrelationalIds;

        instance.extraFields = extraFields;
        instance.OrderDate = record.OrderDate;
        instance.items = items ?? new List<OrderOperationItemIntegrationDto>();

        // A non-null state argument wins over the record's own StateId, so the event can report a
        // state the stored record has not reached yet.
        var stateId = state ?? record.StateId;

        // A state id that matches none of the eight constants keeps whatever value the new
        // instance already had, rather than throwing.
        instance.operationRecordState = stateId switch
        {

            HasApprovalConst.StateId_Released => EnumOperationState.Released,
            HasApprovalConst.StateId_Approved => EnumOperationState.Approved,
            HasApprovalConst.StateId_Rejected => EnumOperationState.Rejected,
            HasApprovalConst.StateId_Confirmed => EnumOperationState.Confirmed,
            HasApprovalConst.StateId_Draft => EnumOperationState.Draft,
            HasApprovalConst.StateId_UnderApproving => EnumOperationState.UnderApproving,
            HasApprovalConst.StateId_Cancelled => EnumOperationState.Cancelled,
            HasApprovalConst.StateId_Closed => EnumOperationState.Closed,
            _ => instance.operationRecordState,
        };

        
        // Only null triggers the fallback: if CorrelationalId is null and Id is a Guid, its string
        // form becomes the correlation id, but an empty string is kept as is.
        instance.CorrelationalId = record.CorrelationalId ?? record.Id.ToString();
        return instance;
    }
    /// <summary>
    /// Builds the event straight from the entity; it does not set OrderDate.
    /// </summary>
    public static CommonOrderOperationDomainEvent GetDomainEvent<TEntity>(
        TEntity record,
        EnumOrderModule orderModule,
        EnumOrderSourceModel operationModel,
        EnumOrderMovementType movementType,
        EnumOperationType operationType,
        Dictionary<string, string> extraFields = null,
        List<Guid> subCorrelationalIds = null,
        List<OrderOperationItemIntegrationDto> items = null

        )
        where TEntity : OrderWithAmountHeaderBase
    {
        var instance = GetNewInstance();
        instance.orderModule = orderModule;
        instance.orderModel = operationModel;
        instance.movementType = movementType;
        instance.operationType = operationType;

        instance.operationRecordId = record.Id.ToString();
        instance.operationRecordNo = record.FullNo;
        instance.SubCorrelationalIds = subCorrelationalIds;

        // Unlike the wrapper overload, amounts are read straight from the entity's own TotalAmount
        // and CurrencyId.
        instance.TotalAmount = record.TotalAmount;
        instance.CurrencyId = record.CurrencyId;

        // The source id is derived only when the caller passed null; an empty list passed in is
        // left empty, and the source id then becomes the single entry.
        if (subCorrelationalIds == null && !String.IsNullOrEmpty(record.SourceRecordId))
        {
            instance.SubCorrelationalIds = new List<Guid>();
            instance.SubCorrelationalIds.Add(record.SourceRecordId.ToGuidOrNull().Value);
        }

        instance.extraFields = extraFields;
        instance.items = items ?? new List<OrderOperationItemIntegrationDto>();

        instance.operationRecordState = record.StateId switch
        {
            HasApprovalConst.StateId_Released => EnumOperationState.Released,
            HasApprovalConst.StateId_Approved => EnumOperationState.Approved,
            HasApprovalConst.StateId_Rejected => EnumOperationState.Rejected,
            HasApprovalConst.StateId_Confirmed => EnumOperationState.Confirmed,
            HasApprovalConst.StateId_Draft => EnumOperationState.Draft,
            HasApprovalConst.StateId_UnderApproving => EnumOperationState.UnderApproving,
            HasApprovalConst.StateId_Cancelled => EnumOperationState.Cancelled,
            HasApprovalConst.StateId_Closed => EnumOperationState.Closed,
            _ => instance.operationRecordState,
        };

        instance.CorrelationalId = record.CorrelationalId ?? record.Id.ToString();
        return instance;
    }

    /// <summary>
    /// Because record is dynamic, every member access below binds at run time, so a record lacking
    /// Id, FullNo, SourceRecordId, StateId or CorrelationalId fails only when called.
    /// </summary>
    public static CommonOrderOperationDomainEvent GetDomainEventForWarehouse(
        dynamic record,
        EnumOrderSourceModel operationModel,
        EnumOrderMovementType movementType,
        EnumOperationType operationType,
        Dictionary<string, string> extraFields = null,
        List<Guid> subCorrelationalIds = null,
        List<OrderOperationItemIntegrationDto> items = null

        )
    {
        // The module is fixed to Warehouse, and TotalAmount, CurrencyId and OrderDate are never
        // set here, so they keep the new instance's values.
        var instance = GetNewInstance();
        instance.orderModule = EnumOrderModule.Warehouse;
        instance.orderModel = operationModel;
        instance.movementType = movementType;
        instance.operationType = operationType;

        instance.operationRecordId = record.Id.ToString();
        instance.operationRecordNo = record.FullNo;
        instance.SubCorrelationalIds = subCorrelationalIds;

        if (subCorrelationalIds == null && !String.IsNullOrEmpty(record.SourceRecordId))
        {
            instance.SubCorrelationalIds = new List<Guid>();
            // Guid.Parse throws a FormatException if the source id's text is not a Guid.
            instance.SubCorrelationalIds.Add(Guid.Parse(record.SourceRecordId.ToString()));
        }

        instance.extraFields = extraFields;
        instance.items = items ?? new List<OrderOperationItemIntegrationDto>();

        // The as cast turns a StateId that is not a string into null, which matches no case, so
        // the state stays as the new instance had it.
        var recordStateId = record.StateId as string;
        instance.operationRecordState = recordStateId switch
        {
            HasApprovalConst.StateId_Released => EnumOperationState.Released,
            HasApprovalConst.StateId_Approved => EnumOperationState.Approved,
            HasApprovalConst.StateId_Rejected => EnumOperationState.Rejected,
            HasApprovalConst.StateId_Confirmed => EnumOperationState.Confirmed,
            HasApprovalConst.StateId_Draft => EnumOperationState.Draft,
            HasApprovalConst.StateId_UnderApproving => EnumOperationState.UnderApproving,
            HasApprovalConst.StateId_Cancelled => EnumOperationState.Cancelled,
            HasApprovalConst.StateId_Closed => EnumOperationState.Closed,
            _ => instance.operationRecordState,
        };

        instance.CorrelationalId = record.CorrelationalId ?? record.Id.ToString();
        return instance;
    }
}
