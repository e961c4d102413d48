/*
 * Enumerates three parameter levels: AllTenants as 0, then Tenant and User.
 */
namespace CustomSharedLib.ModuleParameterInfo.Enums;


public enum ParameterLevel
{
    AllTenants,
    Tenant,
    User,
}
