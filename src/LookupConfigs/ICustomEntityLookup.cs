/*
 * Declares lookup operations. They list the documents usable in lookups, fetch a page of lookup
 * rows by document code, and narrow any IQueryable by ids, per-property filters, orderings and a
 * search string.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentDictionaryInfo.Features.GettingAllModuleDictionaryDocuments.V1;
using Microsoft.Extensions.Logging;


namespace CustomSharedLib.LookupConfigs;

public interface ICustomEntityLookup
{
    Task<List<DictionaryDocumentLookupResult>> GetAllDocumentsCanLookup(bool isForLookup = true);

    /// <summary>
    /// pageIndex and pageSize default to 0 and search to null, while FilterEntities defaults search
    /// to an empty string.
    /// </summary>
    Task<GetPageCustomLookupResult> GetCustomLookupByDocCode(string docCode, ILogger _logger, List<string> Ids, string search = null,
        IDictionary<string, CommonPropFilterItemDto> filters = null, IDictionary<string, CommonPropOrderValue> orders = null, int? pageIndex = 0, int? pageSize = 0);

    IQueryable<TList> FilterEntities<TList>(IQueryable<TList> lst, ILogger logger, List<string> ids
         , IDictionary<string, CommonPropFilterItemDto> filters, IDictionary<string, CommonPropOrderValue> orders, string search = "") where TList : class;
}
