/*
 * Carries the full, unpaged list of dynamic field categories as one result.
 */
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;

public record GetAllDynamicFieldCategoriesResult(List<DynamicFieldCategoryResult> Items);
