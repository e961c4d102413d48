using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.OrdersHasApproval;

/// <summary>
/// The library's default hook: it accepts every operation. A service that checks its module
/// settings registers its own IModuleSettingsValidator, which takes the place of this one.
/// </summary>
public class ModuleSettingsValidator : IModuleSettingsValidator
{
    public Task ValidateAsync<TEntity>(EnumOperationType operationType, Guid recordId, IDbContext context, object settings) where TEntity : OrderWithAmountHeaderBase
        => Task.CompletedTask;
}
