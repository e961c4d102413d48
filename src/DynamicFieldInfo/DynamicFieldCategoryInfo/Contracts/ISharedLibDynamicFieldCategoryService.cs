/*
 * Service contract for dynamic field categories. Add and update take feature commands and return
 * the entity, delete returns a bool, and reads return a single result, a page or a full list. Page
 * and list reads take gRPC request DTOs, an optional id list, a search string defaulting to empty
 * and an isLookup flag defaulting to false.
 */
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.AddingDynamicFieldCategory.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.UpdatingDynamicFieldCategory.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Models;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;
public interface ISharedLibDynamicFieldCategoryService
{
    Task<DynamicFieldCategories> AddDynamicFieldCategory(AddDynamicFieldCategory record, CancellationToken cancellationToken);
    Task<DynamicFieldCategories> UpdateDynamicFieldCategory(UpdateDynamicFieldCategory record, CancellationToken cancellationToken);
    Task<bool> DeleteDynamicFieldCategory(Guid recordId, CancellationToken cancellationToken);
    Task<DynamicFieldCategoryResult> GetByIdDynamicFieldCategory(Guid Id);
    Task<GetPageDynamicFieldCategoriesResult> GetPageDynamicFieldCategories(App.Grpc.Protobuf.Common.v1.DTO.CommonGetPageReqDto grpcReq, List<string>? Ids, string search = "",bool isLookup=false);
    Task<List<DynamicFieldCategories>> GetAllDynamicFieldCategories(App.Grpc.Protobuf.Common.v1.DTO.CommonGetAllReqDto grpcReq, List<string>? Ids, string search = "", bool isLookup = false);
}
