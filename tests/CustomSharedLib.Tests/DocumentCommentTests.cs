/*
 * Tests the document comment service over gRPC and HTTP, and holds the filter helpers that the
 * other test classes import statically. Comments belong to a record through docCode and recordId
 * filters. Each test uses a new record Guid, so the counts and lists only cover comments written
 * by that test.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.Customsharedlib.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;

namespace CustomSharedLib.Tests;

public class DocumentCommentTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    private DocumentComment.DocumentCommentClient Grpc => _host.Grpc<DocumentComment.DocumentCommentClient>();

    public DocumentCommentTests(HostFixture host) => _host = host;

    /// <summary>
    /// A filter is added only when its argument is non-null, so AllReq(null) builds a request with
    /// no docCode filter, which the services refuse with 400; the record id is sent as its Guid
    /// string.
    /// </summary>
    internal static CommonGetAllReqDto AllReq(string docCode, Guid? recordId = null)
    {
        var r = new CommonGetAllReqDto();
        if (docCode != null) r.Filters.Add("docCode", new CommonPropFilterItemDto { Value = docCode });
        if (recordId != null) r.Filters.Add("recordId", new CommonPropFilterItemDto { Value = recordId.ToString() });
        return r;
    }

    /// <summary>
    /// PageIndex 1 is the first page, and a pageSize of 0 is sent unless one is given; the filters
    /// are copied from AllReq so both request kinds carry the same keys.
    /// </summary>
    internal static CommonGetPageReqDto PageReq(string docCode, Guid? recordId = null, int pageSize = 0)
    {
        var r = new CommonGetPageReqDto { PageIndex = 1, PageSize = pageSize };
        r.Filters.Add(AllReq(docCode, recordId).Filters);
        return r;
    }

    [Fact]
    public async Task Comments_are_added_listed_paged_and_deleted_over_grpc()
    {
        var recordId = Guid.NewGuid();
        var added = await Grpc.AddAsync(new CreateDocumentCommentRequest { DocCode = "SALESORDER", RecordId = recordId.ToString(), Comment = "first", Notes = "n" });
        Assert.Equal(200, added.Status);
        await Grpc.AddAsync(new CreateDocumentCommentRequest { DocCode = "SALESORDER", RecordId = recordId.ToString(), Comment = "second" });

        var all = await Grpc.GetAllAsync(AllReq("SALESORDER", recordId));
        // Sorted before comparing because the order of GetAll results is not asserted.
        Assert.Equal(new[] { "first", "second" }, all.Data.Items.Select(i => i.Comment).OrderBy(c => c));

        // Two comments with page size 1 give one item per page and TotalPages 2.
        var page = await Grpc.GetPageAsync(PageReq("SALESORDER", recordId, 1));
        Assert.Single(page.Data.Items);
        Assert.Equal(2, page.Data.PageInfo.TotalPages);

        // The first comment is deleted by the Id returned from Add, which leaves only "second".
        var deleted = await Grpc.DeleteAsync(new CommonActionByIdReqDto { Id = added.Data.Id });
        Assert.Equal(200, deleted.Status);
        Assert.Equal("second", Assert.Single((await Grpc.GetAllAsync(AllReq("SALESORDER", recordId))).Data.Items).Comment);
    }

    [Fact]
    public async Task Comments_are_created_with_the_given_id_listed_paged_and_deleted_over_http()
    {
        var id = Guid.NewGuid();
        var recordId = Guid.NewGuid();
        // Over HTTP the client supplies the id, and the response must echo it back.
        var created = await _host.Post<JsonElement>("CreateDocumentComment", new { id, docCode = "SALESORDER", recordId, comment = "hello" });
        Assert.Equal(id, created.GetProperty("id").GetGuid());

        var all = await _host.Post<JsonElement>("GetAllDocumentComments", new { docCode = "SALESORDER", recordId }, HttpMethod.Get);
        Assert.Equal(id, all.GetProperty("items")[0].GetProperty("id").GetGuid());

        var page = await _host.Post<JsonElement>("GetPageDocumentComments", new { docCode = "SALESORDER", recordId }, HttpMethod.Get);
        Assert.Equal(1, page.GetProperty("pageInfo").GetProperty("totalItems").GetInt32());

        // After the HTTP delete the record's list is expected to be empty.
        await _host.Post<JsonElement>("DeleteDocumentComment", new { id });
        all = await _host.Post<JsonElement>("GetAllDocumentComments", new { docCode = "SALESORDER", recordId }, HttpMethod.Get);
        Assert.Equal(0, all.GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task Grpc_refuses_unknown_doc_code_bad_ids_missing_doc_code_and_unknown_comment()
    {
        // An unknown doc code gives 400, and so does a record id that is not a Guid.
        var unknown = await Grpc.AddAsync(new CreateDocumentCommentRequest { DocCode = "NOPE", RecordId = Guid.NewGuid().ToString(), Comment = "c" });
        Assert.Equal(400, unknown.Status);
        Assert.Equal(400, (await Grpc.AddAsync(new CreateDocumentCommentRequest { DocCode = "SALESORDER", RecordId = "x", Comment = "c" })).Status);
        Assert.Equal(400, (await Grpc.GetAllAsync(AllReq(null))).Status);
        // An empty page request carries no filters, so it gives 400 like GetAll without a doc
        // code.
        Assert.Equal(400, (await Grpc.GetPageAsync(new CommonGetPageReqDto())).Status);
        // Deleting an unknown but well-formed Guid gives 404.
        Assert.Equal(404, (await Grpc.DeleteAsync(new CommonActionByIdReqDto { Id = Guid.NewGuid().ToString() })).Status);
    }

    [Fact]
    public async Task Grpc_refuses_an_empty_comment()
    {
        var recordId = Guid.NewGuid();
        var refused = await Grpc.AddAsync(new CreateDocumentCommentRequest { DocCode = "SALESORDER", RecordId = recordId.ToString(), Comment = "" });
        // Title "ValidationException" shows the empty comment was refused by validation, and the
        // empty list that follows shows nothing was stored.
        Assert.Equal((400, "ValidationException"), (refused.Status, refused.Title));
        Assert.Empty((await Grpc.GetAllAsync(AllReq("SALESORDER", recordId))).Data.Items);
    }
}
