/*
 * Returns one page of dynamic field categories along with the paging details for that page.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;

public record GetPageDynamicFieldCategoriesResult(List<DynamicFieldCategoryResult> Items, CommonPageInfoResDto PageInfo);
