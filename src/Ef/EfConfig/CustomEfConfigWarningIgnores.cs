/*
 * Maps WarningIgnores using only the inherited CustomBaseEfConfig setup, adding nothing of its
 * own.
 */
using CustomSharedLib.Extensions;
using CustomSharedLib.WarningIgnoreInfo.Models;

namespace CustomSharedLib.Ef.EfConfig;

public class CustomEfConfigWarningIgnores : CustomBaseEfConfig<WarningIgnores>
{
}
