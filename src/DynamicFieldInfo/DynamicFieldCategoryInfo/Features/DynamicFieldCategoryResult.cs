/*
 * Exposes the category model's properties unchanged as the category result type.
 */
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Models;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features;

public record DynamicFieldCategoryResult : DynamicFieldCategories;
