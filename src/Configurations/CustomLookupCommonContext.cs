/*
 * Record holding an optional order module, entity name and lookup route type; every property is
 * nullable and settable.
 */
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;

namespace CustomSharedLib.Configurations
{
    public record CustomLookupCommonContext
    {
        public EnumOrderModule? module { get; set; }
        public string? entity { get; set; }
        public CustomLookupRouteType? route { get; set; }
    }
}
