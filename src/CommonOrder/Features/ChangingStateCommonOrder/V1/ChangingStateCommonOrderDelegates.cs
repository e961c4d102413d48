/*
 * Delegate types let callers plug in two behaviours: looking up a party code from an event, and
 * validating module settings for one operation on an order record.
 */
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.ModuleParameterInfo.Contracts;
using CustomSharedLib.OrdersHasApproval;

namespace CustomSharedLib.CommonOrder.Features.ChangingStateCommonOrder.V1;

public delegate Task<string> PartyGetCodeFromEvent(string partyId, object _event);

public delegate Task validateModuleSettings<TOrder>(EnumOperationType operationType, Guid recordId, IDbContext _context, IModuleParameterService _settingValidating)
    where TOrder : OrderWithAmountHeaderBase;
