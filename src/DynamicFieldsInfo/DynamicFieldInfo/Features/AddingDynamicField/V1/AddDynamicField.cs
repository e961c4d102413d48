/*
 * Declares the add-dynamic-field command and a created event. The command reuses the shared
 * library's request shape and returns a DynamicFieldResult, and the event is a DynamicFieldResult
 * marked as a domain event.
 */
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features;
using CustomSharedLib.DynamicFieldInfo.Models;

namespace DynamicFieldsInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;

public record AddDynamicField : SharedLibAddDynamicField, ICommand<DynamicFieldResult>;

public record DynamicFieldCreatedDomainEvent : DynamicFieldResult, IDomainEvent;
