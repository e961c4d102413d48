/*
 * Tests the document change-log feature end to end. Logs are staged through ISaveDocumentLogs
 * inside a host scope, saved by the host's database context, then read back through the
 * DocumentLogs gRPC client and the HTTP endpoints. WriteHistory gives one record four logs in a
 * fixed order: add, update, state change and delete. The read tests depend on that order and count
 * for their paging numbers. Each history uses a new Guid record id, so tests that share the
 * HostFixture database only see their own logs. Filters for the base-schema and lookup RPCs come
 * from the AllReq and PageReq helpers imported from DocumentCommentTests.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using CustomSharedLib.DocumentLogInfo.Contract;
using Host;
using Microsoft.Extensions.DependencyInjection;
using static CustomSharedLib.Tests.DocumentCommentTests;

namespace CustomSharedLib.Tests;

public class ChangeLogTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    /// <summary>
    /// The client is fetched from the fixture on each access rather than stored in a field.
    /// </summary>
    private DocumentLogs.DocumentLogsClient Grpc => _host.Grpc<DocumentLogs.DocumentLogsClient>();

    public ChangeLogTests(HostFixture host) => _host = host;

    /// <summary>Writes one log the way a host service does: the writer stages it, the service saves.</summary>
    private Task Write(Func<ISaveDocumentLogs, Task> write) => _host.InScope(async sp =>
    {
        await write(sp.GetRequiredService<ISaveDocumentLogs>());
        // The writer only stages entities on the scoped context, so without this save nothing
        // reaches the database and the read tests find no logs; the save count is returned only
        // because InScope takes a result-returning delegate.
        return await sp.GetRequiredService<HostDbContext>().SaveChangesAsync();
    });

    /// <summary>
    /// Only CustomerId varies between calls, so an update from Order(id, "c1") to Order(id, "c2")
    /// differs in that one property; OrderNo and StateId stay equal, which is why the update log is
    /// expected to have no OrderNo entry.
    /// </summary>
    private static SalesOrder Order(Guid id, string customer) => new() { Id = id, OrderNo = "7", CustomerId = customer, StateId = "Draft" };

    /// <summary>Added, updated (customer c1 to c2, one line's Qty 1 to 5), state changed, deleted.</summary>
    private async Task<Guid> WriteHistory()
    {
        var id = Guid.NewGuid();
        await Write(l => l.RecordAdded<SalesOrder, SalesOrderLine>(id, "SO-7", Order(id, "c1")));
        var lineId = Guid.NewGuid();
        var line = new SaveDocumentLogLineRequest<SalesOrderLine>
        {
            DocumentLineId = lineId.ToString(), LogDescription = "line 1",
            OldObject = new SalesOrderLine { Id = lineId, Qty = 1 }, NewObject = new SalesOrderLine { Id = lineId, Qty = 5 }
        };
        await Write(l => l.RecordUpdated<SalesOrder, SalesOrderLine>(id, "SO-7", Order(id, "c1"), Order(id, "c2"), lines: [line]));
        // No lines are passed here, so object stands in as the line type; the Draft to Approved
        // pair is expected back as one State property.
        await Write(l => l.RecordStateChanged<SalesOrder, object>(id, "SO-7", Order(id, "c2"), "Draft", "Approved"));
        await Write(l => l.RecordDeleted<SalesOrder, SalesOrderLine>(id, "SO-7", Order(id, "c2")));
        // Callers query by this id, and the four logs written above are its whole history.
        return id;
    }

    [Fact]
    public async Task A_saved_log_still_finds_its_details_and_lines()
    {
        var id = Guid.NewGuid();
        var line = new SaveDocumentLogLineRequest<SalesOrderLine> { DocumentLineId = "1", OldObject = new SalesOrderLine { Qty = 1 }, NewObject = new SalesOrderLine { Qty = 5 } };
        var log = await _host.InScope(async sp =>
        {
            // One RecordUpdated call with one line request, saved in the same scope so the tracked
            // entity can be read back after the save.
            await sp.GetRequiredService<ISaveDocumentLogs>().RecordUpdated<SalesOrder, SalesOrderLine>(id, "SO-7", Order(id, "c1"), Order(id, "c2"), lines: [line]);
            var context = sp.GetRequiredService<HostDbContext>();
            await context.SaveChangesAsync();
            // Single() requires exactly one DocumentLogs entity staged by that call.
            return context.ChangeTracker.Entries<CustomSharedLib.DocumentLogInfo.Models.DocumentLogs>().Single().Entity;
        });
        // Single() also requires that the one line request produced exactly one log line.
        var lineDetails = log.DocumentLogLines.Single().DocumentLogLineDetails;
        Assert.NotEmpty(log.DocumentLogDetails);
        Assert.All(log.DocumentLogDetails, d => Assert.True(log.DocumentLogDetails.Contains(d)));
        Assert.All(log.DocumentLogLines, l => Assert.True(log.DocumentLogLines.Contains(l)));
        Assert.All(lineDetails, d => Assert.True(lineDetails.Contains(d)));
    }

    /// <summary>
    /// Upper case, lower case and empty doc codes must all return the same record's history, so
    /// lookup by record id does not depend on the doc code's case or presence.
    /// </summary>
    [Theory]
    [InlineData("SALESORDER")]
    [InlineData("salesorder")]
    [InlineData("")]
    public async Task Written_logs_are_read_back_over_GetRecordLogs_with_or_without_a_doc_code(string docCode)
    {
        var id = await WriteHistory();
        var res = await Grpc.GetRecordLogsAsync(new GetDocumentRecordLogRequest { DocCode = docCode, RecordId = id.ToString() });
        Assert.Equal(200, res.Status);
        // The order is checked as written: items come back in the order the logs were recorded.
        Assert.Equal(new[] { "Add", "Update", "ChangeState", "Delete" }, res.Data.Items.Select(i => i.ActionType));
        Assert.All(res.Data.Items, i => Assert.Equal("SO-7", i.RecordFlag));

        // Index 1 is the Update because of the order asserted above.
        var update = res.Data.Items[1];
        var customer = Assert.Single(update.LogProps, p => p.PropertyName == "CustomerId");
        Assert.Equal(("c1", "c2"), (customer.OldVal, customer.NewVal));
        Assert.DoesNotContain(update.LogProps, p => p.PropertyName == "OrderNo");
        var state = Assert.Single(res.Data.Items[2].LogProps);
        Assert.Equal(("State", "Draft", "Approved"), (state.PropertyName, state.OldVal, state.NewVal));

        // Four logs with PageSize 3 split into pages of 3 and 1, so page 2 (PageIndex is 1-based,
        // as PageReq's first page shows) holds only the Delete and TotalPages is 2.
        var page = await Grpc.GetRecordLogsAsync(new GetDocumentRecordLogRequest
            { DocCode = docCode, RecordId = id.ToString(), PageReq = new CommonGetPageReqDto { PageIndex = 2, PageSize = 3 } });
        Assert.Equal("Delete", Assert.Single(page.Data.Items).ActionType);
        Assert.Equal(2, page.Data.PageInfo.TotalPages);
    }

    [Fact]
    public async Task The_base_schema_rpcs_read_the_logs_of_a_record()
    {
        var id = await WriteHistory();
        var all = await Grpc.GetAllAsync(AllReq("SALESORDER", id));
        // GetAll's order is not asserted here, so the action types are sorted before the
        // comparison.
        Assert.Equal(new[] { "Add", "ChangeState", "Delete", "Update" }, all.Data.Items.Select(i => i.ActionType).Order());

        // Page size 3 over four logs gives 3 items on page 1, TotalItems 4 and TotalPages 2.
        var page = await Grpc.GetPageAsync(PageReq("SALESORDER", id, 3));
        Assert.Equal(3, page.Data.Items.Count);
        Assert.Equal((4, 2), (page.Data.PageInfo.TotalItems, page.Data.PageInfo.TotalPages));
        var second = PageReq("SALESORDER", id, 3);
        second.PageIndex = 2;
        // The lookup form pages the same way, so page 2 holds the single remaining log.
        Assert.Single((await Grpc.LookupGetPageAsync(second)).Data.Items);

        var lookups = (await Grpc.LookupGetAllAsync(AllReq("SALESORDER", id))).Data.Items;
        Assert.Contains(lookups, l => l.Text == "Record Updated");
        // A lookup's Text is the log description, so "Record Updated" picks out the update log,
        // and its Id feeds the by-id calls below.
        var updated = lookups.Single(l => l.Text == "Record Updated").Id;

        var byId = await Grpc.GetByIdAsync(new CommonActionByIdReqDto { Id = updated });
        Assert.Equal(("Update", "SO-7"), (byId.Data.ActionType, byId.Data.RecordFlag));
        Assert.Contains(byId.Data.LogProps, p => p.PropertyName == "CustomerId" && p.OldVal == "c1");
        Assert.Equal("Record Updated", (await Grpc.LookupGetByIdAsync(new CommonActionByIdReqDto { Id = updated })).Data.Text);

        // The ids of all four lookups, so both by-ids calls are expected to return the whole
        // history.
        var ids = new CommonActionByIdsReqDto { Ids = { lookups.Select(l => l.Id) } };
        Assert.Equal(4, (await Grpc.GetAllByIdsAsync(ids)).Data.Items.Count);
        Assert.Equal(lookups.Select(l => l.Text).Order(), (await Grpc.LookupGetAllByIdsAsync(ids)).Data.Items.Select(l => l.Text).Order());
    }

    [Fact]
    public async Task The_base_schema_rpcs_refuse_missing_doc_code_or_record_and_unknown_or_bad_ids()
    {
        // AllReq(null) adds no filters at all, and a missing doc code gives 400.
        Assert.Equal(400, (await Grpc.GetAllAsync(AllReq(null))).Status);
        // A doc code without a record id also gives 400.
        Assert.Equal(400, (await Grpc.GetPageAsync(PageReq("SALESORDER"))).Status);
        // A well-formed but unknown Guid gives 404, while a non-Guid id gives 400.
        Assert.Equal(404, (await Grpc.GetByIdAsync(new CommonActionByIdReqDto { Id = Guid.NewGuid().ToString() })).Status);
        Assert.Equal(400, (await Grpc.LookupGetByIdAsync(new CommonActionByIdReqDto { Id = "bad" })).Status);
    }

    [Fact]
    public async Task Logs_are_paged_without_a_page_size_and_read_by_id_with_details_and_lines_over_http()
    {
        var id = await WriteHistory();
        // No pageSize is sent, and the response reports 10, which is enough to hold all four logs
        // on one page.
        var page = await _host.Post<JsonElement>("GetPageDocumentLogs", new { docCode = "SALESORDER", recordId = id }, HttpMethod.Get);
        Assert.Equal(4, page.GetProperty("items").GetArrayLength());
        Assert.Equal(10, page.GetProperty("pageInfo").GetProperty("pageSize").GetInt32());

        // The update log's Guid is found by its description and then read in full by id.
        var updateId = page.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("logDescription").GetString() == "Record Updated").GetProperty("id").GetGuid();
        var log = await _host.Post<JsonElement>("GetByIdDocumentLog", new { id = updateId }, HttpMethod.Get);
        Assert.Equal("SO-7", log.GetProperty("recordFlag").GetString());
        Assert.Contains(log.GetProperty("documentLogDetails").EnumerateArray(), d => d.GetProperty("propertyName").GetString() == "CustomerId" && d.GetProperty("prevValue").GetString() == "c1");
        var line = Assert.Single(log.GetProperty("documentLogLines").EnumerateArray());
        Assert.Equal("line 1", line.GetProperty("logDescription").GetString());
        var quantity = Assert.Single(line.GetProperty("documentLogLineDetails").EnumerateArray(), d => d.GetProperty("propertyName").GetString() == "Qty");
        Assert.Equal(("1", "5"), (quantity.GetProperty("prevValue").GetString(), quantity.GetProperty("newValue").GetString()));

        // The request is sent directly through an HttpClient so its status code can be checked; a
        // random Guid gives 404.
        var missing = await _host.CreateClient().SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/t1/x/GetByIdDocumentLog/v1") { Content = JsonContent.Create(new { id = Guid.NewGuid() }) });
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        // A page request with a doc code but no recordId gives 400.
        var noRecord = await _host.CreateClient().SendAsync(new HttpRequestMessage(HttpMethod.Get, "/api/t1/x/GetPageDocumentLogs/v1") { Content = JsonContent.Create(new { docCode = "SALESORDER" }) });
        Assert.Equal(HttpStatusCode.BadRequest, noRecord.StatusCode);
    }
}
