/*
 * Validates module settings for an operation on an order record, given the database context and an
 * untyped settings object.
 */
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.OrdersHasApproval;

public interface IModuleSettingsValidator
{
    Task ValidateAsync<TEntity>(EnumOperationType operationType, Guid recordId, IDbContext context, object settings) where TEntity : OrderWithAmountHeaderBase;
}
