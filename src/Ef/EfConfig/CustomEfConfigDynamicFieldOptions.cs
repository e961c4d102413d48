/*
 * Maps DynamicFieldOptions using only the inherited CustomBaseEfConfig setup, adding nothing of
 * its own.
 */
using CustomSharedLib.DynamicFieldInfo.Models;
using CustomSharedLib.Extensions;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDynamicFieldOptions : CustomBaseEfConfig<DynamicFieldOptions>
{
}
