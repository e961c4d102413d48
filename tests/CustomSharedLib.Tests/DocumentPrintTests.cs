/*
 * Tests document print records over gRPC and HTTP: adding, listing, paging, searching by notes,
 * and refusing bad input. Prints need no stored SalesOrder, only a known doc code and a record id
 * that parses as a Guid. Each test uses a new record id, so list and page counts cover only its
 * own prints.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using static CustomSharedLib.Tests.DocumentCommentTests;

namespace CustomSharedLib.Tests;

public class DocumentPrintTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    private DocumentPrint.DocumentPrintClient Grpc => _host.Grpc<DocumentPrint.DocumentPrintClient>();

    public DocumentPrintTests(HostFixture host) => _host = host;

    [Fact]
    public async Task Prints_are_added_listed_and_paged_over_grpc()
    {
        var recordId = Guid.NewGuid();
        var once = await Grpc.AddAsync(new CreateDocumentPrintRequest { DocCode = "SALESORDER", RecordId = recordId.ToString() });
        Assert.Equal(200, once.Status);
        // PrintsCount is left unset on this request, and the stored print reports 1.
        Assert.Equal(1, once.Data.PrintsCount);
        // An explicit PrintsCount of 3 is kept as given.
        Assert.Equal(3, (await Grpc.AddAsync(new CreateDocumentPrintRequest { DocCode = "SALESORDER", RecordId = recordId.ToString(), PrintsCount = 3, Notes = "n" })).Data.PrintsCount);

        var all = await Grpc.GetAllAsync(AllReq("SALESORDER", recordId));
        Assert.Equal(new[] { 1, 3 }, all.Data.Items.Select(i => i.PrintsCount).OrderBy(c => c));

        var page = await Grpc.GetPageAsync(PageReq("SALESORDER", recordId, 1));
        Assert.Single(page.Data.Items);
        // Two prints with page size 1 give TotalPages 2.
        Assert.Equal(2, page.Data.PageInfo.TotalPages);
    }

    [Fact]
    public async Task Prints_are_searched_by_their_notes()
    {
        var recordId = Guid.NewGuid();
        await Grpc.AddAsync(new CreateDocumentPrintRequest { DocCode = "SALESORDER", RecordId = recordId.ToString(), Notes = "for the customer" });
        await Grpc.AddAsync(new CreateDocumentPrintRequest { DocCode = "SALESORDER", RecordId = recordId.ToString(), Notes = "archive copy" });

        var all = AllReq("SALESORDER", recordId);
        // Search matches text in the notes, so "customer" finds only the first print.
        all.Search = "customer";
        Assert.Equal("for the customer", Assert.Single((await Grpc.GetAllAsync(all)).Data.Items).Notes);
        // No page size is given here, and the single "archive" match must still come back.
        var page = PageReq("SALESORDER", recordId);
        page.Search = "archive";
        Assert.Equal("archive copy", Assert.Single((await Grpc.GetPageAsync(page)).Data.Items).Notes);
    }

    [Fact]
    public async Task Prints_are_created_with_the_given_id_listed_and_paged_over_http()
    {
        var id = Guid.NewGuid();
        var recordId = Guid.NewGuid();
        var created = await _host.Post<JsonElement>("CreateDocumentPrint", new { id, docCode = "SALESORDER", recordId, printsCount = 2 });
        Assert.Equal(id, created.GetProperty("id").GetGuid());

        var all = await _host.Post<JsonElement>("GetAllDocumentPrints", new { docCode = "SALESORDER", recordId }, HttpMethod.Get);
        Assert.Equal(2, all.GetProperty("items")[0].GetProperty("printsCount").GetInt32());
        var page = await _host.Post<JsonElement>("GetPageDocumentPrints", new { docCode = "SALESORDER", recordId }, HttpMethod.Get);
        // With no pageSize in the HTTP request, the response reports 10.
        Assert.Equal(10, page.GetProperty("pageInfo").GetProperty("pageSize").GetInt32());
        Assert.Equal(id, page.GetProperty("items")[0].GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Grpc_refuses_unknown_doc_code_bad_record_id_and_missing_doc_code()
    {
        // An unknown doc code gives 400, and so does a record id that is not a Guid.
        Assert.Equal(400, (await Grpc.AddAsync(new CreateDocumentPrintRequest { DocCode = "NOPE", RecordId = Guid.NewGuid().ToString() })).Status);
        Assert.Equal(400, (await Grpc.AddAsync(new CreateDocumentPrintRequest { DocCode = "SALESORDER", RecordId = "bad" })).Status);
        // Requests without a doc code filter, for either list or page, give 400.
        Assert.Equal(400, (await Grpc.GetAllAsync(new CommonGetAllReqDto())).Status);
        Assert.Equal(400, (await Grpc.GetPageAsync(new CommonGetPageReqDto())).Status);
    }
}
