/*
 * Exercises the dynamic field category service from end to end against the host fixture, through
 * its gRPC client and through its named HTTP endpoints. Each test first looks up the SALESORDER
 * document id and then creates its own categories under it. xUnit gives the class a single fixture
 * instance, so rows added by one test stay visible to the others. Distinct name prefixes stop
 * searches and uniqueness checks in one test from matching another test's rows. A gRPC reply's
 * Status reads 200 when the call is accepted and 400 when it is refused. Refusal messages are
 * matched by joining the Errors map values into one string.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.AddingDynamicFieldCategory.V1;
using Host;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomSharedLib.Tests;

public class DynamicFieldCategoryTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    /// <summary>
    /// This property asks the fixture for the client on every access instead of caching it in a
    /// field.
    /// </summary>
    private GrpcDynamicFieldCategory.GrpcDynamicFieldCategoryClient Client => _host.Grpc<GrpcDynamicFieldCategory.GrpcDynamicFieldCategoryClient>();

    public DynamicFieldCategoryTests(HostFixture host) => _host = host;

    /// <summary>
    /// The document is found by its code rather than by a fixed number, and category requests carry
    /// the numeric id it resolves to.
    /// </summary>
    private Task<int> SalesOrderDocumentId() => _host.DocumentId("SALESORDER");

    [Fact]
    public async Task Category_is_added_updated_read_listed_and_deleted_over_grpc()
    {
        var docId = await SalesOrderDocumentId();
        // No SortNo is sent here, so the service assigns one. The Data.Id string returned here is
        // used by every later call.
        var added = await Client.AddAsync(new CreateDynamicFieldCategoryRequest { CategoryName = "G-Main", IsEnabled = true, DocumentId = docId });
        Assert.Equal(200, added.Status);
        var id = added.Data.Id;

        // only IsEnabled is sent: the name stays
        var updated = await Client.UpdateAsync(new UpdateDynamicFieldCategoryRequest { Id = id, IsEnabled = false, SortNo = 40 });
        Assert.Equal(200, updated.Status);
        // Fields that the update did not carry come back as they were created, while the fields it
        // did send take their new values.
        Assert.Equal(("G-Main", false, 40), (updated.Data.CategoryName, updated.Data.IsEnabled, updated.Data.SortNo));

        var byId = await Client.GetByIdAsync(new CommonActionByIdReqDto { Id = id });
        // The read by id still shows the original document id, because the update did not send a
        // DocumentId.
        Assert.Equal(("G-Main", false, docId), (byId.Data.CategoryName, byId.Data.IsEnabled, byId.Data.DocumentId));
        // The lookup form returns id and text pairs, and the category name appears as Text.
        Assert.Equal("G-Main", (await Client.LookupGetByIdAsync(new CommonActionByIdReqDto { Id = id })).Data.Text);
        Assert.Contains((await Client.GetAllAsync(new CommonGetAllReqDto())).Data.Items, c => c.Id == id);
        // Pages are numbered from 1, and the test relies on the new category landing within the
        // first 50 rows.
        var page = await Client.GetPageAsync(new CommonGetPageReqDto { PageIndex = 1, PageSize = 50 });
        Assert.Equal(200, page.Status);
        Assert.Contains(page.Data.Items, c => c.Id == id);
        // Ids is a repeated protobuf field filled by a collection initializer. Asking for one id
        // must return exactly one item.
        Assert.Equal(id, Assert.Single((await Client.GetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { id } })).Data.Items).Id);

        Assert.Equal(200, (await Client.DeleteAsync(new CommonActionByIdReqDto { Id = id })).Status);
        // After deletion, a read by id is refused with 400 rather than answered with empty data.
        Assert.Equal(400, (await Client.GetByIdAsync(new CommonActionByIdReqDto { Id = id })).Status);
    }

    [Fact]
    public async Task Category_is_added_updated_read_listed_and_deleted_over_http()
    {
        var docId = await SalesOrderDocumentId();
        // The HTTP body is an anonymous object with camelCase names. sortNo is sent as 0, yet the
        // reply carries a positive number, so a zero sort number is replaced by one the service
        // picks.
        var added = await _host.Post<JsonElement>("AddDynamicFieldCategory", new { categoryName = "H-Main", isEnabled = true, sortNo = 0, documentId = docId });
        var id = added.GetProperty("id").GetString();
        Assert.True(added.GetProperty("sortNo").GetInt32() > 0);

        // Only id and categoryName are sent. isEnabled comes back true as created, so properties
        // that are left out are not overwritten.
        var updated = await _host.Post<JsonElement>("UpdateDynamicFieldCategory", new { id, categoryName = "H-Renamed" });
        Assert.Equal("H-Renamed", updated.GetProperty("categoryName").GetString());
        Assert.True(updated.GetProperty("isEnabled").GetBoolean());

        // Reads pass HttpMethod.Get and the removal passes HttpMethod.Delete, while add and update
        // use the helper without a method argument.
        var byId = await _host.Post<JsonElement>("GetByIdDynamicFieldCategory", new { id }, HttpMethod.Get);
        Assert.Equal("H-Renamed", byId.GetProperty("categoryName").GetString());
        var all = await _host.Post<JsonElement>("GetAllDynamicFieldCategories", new { ids = new[] { id } }, HttpMethod.Get);
        Assert.Equal(1, all.GetProperty("items").GetArrayLength());
        // no grpcReq: the page holds every category
        var page = await _host.Post<JsonElement>("GetPageDynamicFieldCategories", new { ids = (string[])null }, HttpMethod.Get);
        Assert.Contains(page.GetProperty("items").EnumerateArray(), c => c.GetProperty("id").GetString() == id);
        // With every category on a single page, totalPages must be 1 no matter how many rows other
        // tests added.
        Assert.Equal(1, page.GetProperty("pageInfo").GetProperty("totalPages").GetInt32());

        await _host.Post<JsonElement>("DeleteDynamicFieldCategory", new { id }, HttpMethod.Delete);
        var after = await _host.Post<JsonElement>("GetAllDynamicFieldCategories", new { ids = new[] { id } }, HttpMethod.Get);
        // Filtering by the deleted id now yields an empty items array rather than an error.
        Assert.Equal(0, after.GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task Names_are_unique_sort_numbers_free_per_document_and_used_categories_stay()
    {
        var docId = await SalesOrderDocumentId();
        // An explicit SortNo of 70 on the first category sets up the next-number check below.
        var first = await Client.AddAsync(new CreateDynamicFieldCategoryRequest { CategoryName = "R-One", IsEnabled = true, SortNo = 70, DocumentId = docId });
        Assert.Equal(200, first.Status);
        // With no SortNo sent, the second category is expected to get 71, one above the 70 just
        // taken in this document.
        Assert.Equal(71, (await Client.AddAsync(new CreateDynamicFieldCategoryRequest { CategoryName = "R-Two", IsEnabled = true, DocumentId = docId })).Data.SortNo);

        // The refusals, in order, are a repeated name in the same document, the taken sort number
        // 70, document 999, and updates onto the other category's name or sort number.
        Assert.Equal(400, (await Client.AddAsync(new CreateDynamicFieldCategoryRequest { CategoryName = "R-One", IsEnabled = true, DocumentId = docId })).Status);
        Assert.Equal(400, (await Client.AddAsync(new CreateDynamicFieldCategoryRequest { CategoryName = "R-Three", IsEnabled = true, SortNo = 70, DocumentId = docId })).Status);
        Assert.Equal(400, (await Client.AddAsync(new CreateDynamicFieldCategoryRequest { CategoryName = "R-Four", IsEnabled = true, DocumentId = 999 })).Status);
        Assert.Equal(400, (await Client.UpdateAsync(new UpdateDynamicFieldCategoryRequest { Id = first.Data.Id, CategoryName = "R-Two" })).Status);
        Assert.Equal(400, (await Client.UpdateAsync(new UpdateDynamicFieldCategoryRequest { Id = first.Data.Id, SortNo = 71 })).Status);

        // A field is attached to the first category through the field client, and that link is
        // what blocks the delete below.
        var field = await _host.Grpc<GrpcDynamicField.GrpcDynamicFieldClient>().AddAsync(new CreateDynamicFieldRequest
        {
            DocumentId = docId, DynamicFieldCategoryId = first.Data.Id, FieldLabel = "R-Field", Datatype = "Text", IsEnabled = true
        });
        Assert.Equal(200, field.Status);
        var delete = await Client.DeleteAsync(new CommonActionByIdReqDto { Id = first.Data.Id });
        Assert.Equal(400, delete.Status);
        // Errors is a map of messages, so its values are joined before the fragment is searched
        // for.
        Assert.Contains("related Dynamic Fields", string.Join(" ", delete.Errors.Values));
    }

    [Fact]
    public async Task Shared_categories_of_document_zero_appear_once_in_lookups()
    {
        var docId = await SalesOrderDocumentId();
        // The shared category is staged through the in-process service with 0 as its document id.
        // The caller saves the context before returning the id as a string, to match the ids used
        // by gRPC.
        var shared = await _host.InScope(async sp =>
        {
            var added = await sp.GetRequiredService<ISharedLibDynamicFieldCategoryService>()
                .AddDynamicFieldCategory(new AddDynamicFieldCategory("S-Shared", true, 0, 0), default);
            await sp.GetRequiredService<HostDbContext>().SaveChangesAsync();
            return added.Id.ToString();
        });
        var own = (await Client.AddAsync(new CreateDynamicFieldCategoryRequest { CategoryName = "S-Own", IsEnabled = true, DocumentId = docId })).Data.Id;

        var all = await Client.LookupGetAllAsync(new CommonGetAllReqDto());
        // Assert.Single with a predicate fails on duplicates, so the document-0 category must
        // appear exactly once in the unfiltered lookup.
        Assert.Single(all.Data.Items, i => i.Id == shared);
        Assert.Single(all.Data.Items, i => i.Id == own);

        // Filtering by the sales order document id still returns the document-0 category next to
        // the document's own.
        var filtered = await Client.LookupGetAllAsync(new CommonGetAllReqDto { Filters = { ["documentId"] = new CommonPropFilterItemDto { Value = docId.ToString() } } });
        Assert.Single(filtered.Data.Items, i => i.Id == shared);
        Assert.Single(filtered.Data.Items, i => i.Id == own);

        var page = await Client.LookupGetPageAsync(new CommonGetPageReqDto { PageIndex = 1, PageSize = 100 });
        Assert.Single(page.Data.Items, i => i.Id == shared);
        // On a 100-row page, TotalItems must agree with the rows actually returned, so shared
        // categories are not counted twice.
        Assert.Equal(page.Data.Items.Count, page.Data.PageInfo.TotalItems);

        var byIds = await Client.LookupGetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { own } });
        // Asking only for the own category's id also brings back the shared one. Both lists are
        // sorted before comparison because the reply order is not asserted.
        Assert.Equal(new[] { own, shared }.OrderBy(i => i), byIds.Data.Items.Select(i => i.Id).OrderBy(i => i));
    }

    [Fact]
    public async Task Search_finds_the_category_by_name()
    {
        var id = (await Client.AddAsync(new CreateDynamicFieldCategoryRequest { CategoryName = "Sizes", IsEnabled = true, DocumentId = await SalesOrderDocumentId() })).Data.Id;

        // Each search must return exactly one item, so no other test may create a category named
        // Sizes. The same holds for the paged lookup and for the HTTP list below.
        Assert.Equal(id, Assert.Single((await Client.LookupGetAllAsync(new CommonGetAllReqDto { Search = "Sizes" })).Data.Items).Id);
        Assert.Equal(id, Assert.Single((await Client.LookupGetPageAsync(new CommonGetPageReqDto { Search = "Sizes" })).Data.Items).Id);
        var all = await _host.Post<JsonElement>("GetAllDynamicFieldCategories", new { search = "Sizes" }, HttpMethod.Get);
        Assert.Equal(id, Assert.Single(all.GetProperty("items").EnumerateArray()).GetProperty("id").GetString());
    }
}
