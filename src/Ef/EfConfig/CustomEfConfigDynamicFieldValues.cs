/*
 * Maps DynamicFieldValues using only the inherited CustomBaseEfConfig setup, adding nothing of its
 * own.
 */
using CustomSharedLib.DynamicFieldInfo.Models;
using CustomSharedLib.Extensions;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigDynamicFieldValues : CustomBaseEfConfig<DynamicFieldValues>
{
}
