/*
 * Drives a sample sales order end to end through a shared host: most tests call the gRPC order
 * client, and others open a DI scope to read the database context or call library helpers for
 * numbering, lookups and queries directly. NewOrder and Line build a valid request that each test
 * then changes, so a test only states what differs from a good order. Fails turns an expected
 * RpcException into its status detail so messages are checked by substring. Orders from every test
 * land in the same store, so list and page checks look for their own rows or use lower bounds
 * rather than exact totals.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using CustomSharedLib.Configurations;
using Grpc.Core;
using Host;
using Host.Grpc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomSharedLib.Tests;

/// <summary>Orders for services (#10): the sample order through the host's gRPC order service.</summary>
public class OrderTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// One fixture instance serves every test in the class through IClassFixture, so orders added
    /// by one test stay visible to the others.
    /// </summary>
    private readonly HostFixture _host;

    public OrderTests(HostFixture host) => _host = host;

    private SampleOrderGrpc.SampleOrderGrpcClient Orders => _host.Grpc<SampleOrderGrpc.SampleOrderGrpcClient>();

    /// <summary>
    /// Header uses a fixed series, today's UTC date in round-trip format and 30 payment days;
    /// header totals of 25 match the common (2, 10), (1, 5) order (2×10 + 1×5) and are not
    /// recomputed for other lines.
    /// </summary>
    internal static CommonEditOrderRequest NewOrder(params (double qty, double price)[] lines)
    {
        var r = new CommonEditOrderRequest
        {
            CommonReq = new EditOrderHeaderRequest
            {
                Series = "SO", SeriesId = "s1", OrderDate = DateTime.UtcNow.Date.ToString("o"),
                PaymentTermsId = "pt", DeliveryTermsId = "dt", PaymentTermNumberOfDays = 30
            },
            AmountDetails = new CommonOrderAmountDto { CurrencyId = "USD", ExchangeRate = 1, SubTotal = 25, TotalAmount = 25 }
        };
        // Lines are added in argument order, and the service numbers them 1, 2, … in that order.
        foreach (var (qty, price) in lines) r.Items.Add(Line(qty, price));
        return r;
    }

    /// <summary>
    /// An empty id makes a new line, while an existing line's id targets that line on update; each
    /// call gets fresh item and unit GUIDs, a unit factor of 1 and 10% VAT.
    /// </summary>
    internal static CommonEditOrderItemRequest Line(double qty, double price, string id = "") => new()
    {
        CommonReq = new EditOrderItemRequest { Id = id, ItemId = Guid.NewGuid().ToString(), Qty = qty, UnitId = Guid.NewGuid().ToString(), UnitFactor = 1 },
        AmountDetails = new CommonOrderLineAmountDto { Price = price, VatPercent = 0.1 }
    };

    /// <summary>
    /// ThrowsAsync fails the test when no RpcException is raised; callers pass ResponseAsync
    /// because the gRPC call object itself is not a Task.
    /// </summary>
    private static async Task<string> Fails(Func<Task> call) => (await Assert.ThrowsAsync<RpcException>(call)).Status.Detail;

    [Fact]
    public async Task Order_specific_fields_are_listed_per_order_type()
    {
        var client = _host.Grpc<CommonSharedOrderGrpc.CommonSharedOrderGrpcClient>();
        // The "po" type yields exactly these two field names in this order, while an unknown type
        // comes back as a non-200 status in the response, not as an exception.
        var po = await client.GetOrderSpecificFieldsAsync(new OrderSpecificFieldRequest { OrderType = "po" });
        Assert.Equal(["SupplierId", "SupplierNotes"], po.Data.Items.Select(f => f.FieldName));
        var bad = await client.GetOrderSpecificFieldsAsync(new OrderSpecificFieldRequest { OrderType = "nope" });
        Assert.NotEqual(200, bad.Status);
    }

    [Fact]
    public void Lines_pass_the_data_annotation_validator()
    {
        var line = new SalesOrderLine { ItemId = Guid.NewGuid(), UnitId = Guid.NewGuid(), Qty = 1, UnitFactor = 1 };
        // Validation covers all properties, and the second check shows that a set PriceUnitId
        // still passes.
        Assert.True(System.ComponentModel.DataAnnotations.Validator.TryValidateObject(line, new(line), null, true));
        line.PriceUnitId = Guid.NewGuid();
        Assert.True(System.ComponentModel.DataAnnotations.Validator.TryValidateObject(line, new(line), null, true));
    }

    [Fact]
    public async Task Add_numbers_the_order_and_returns_it_with_its_lines_and_amounts()
    {
        var first = await Orders.AddAsync(NewOrder((2, 10), (1, 5)));
        var second = await Orders.AddAsync(NewOrder((1, 1)));

        Assert.Equal(200, first.Status);
        // Consecutive adds get consecutive numbers, and FullNo is the series prefix followed by
        // that number.
        Assert.Equal(long.Parse(first.Data.OrderNo) + 1, long.Parse(second.Data.OrderNo));
        Assert.Equal("SO" + first.Data.OrderNo, first.Data.FullNo);
        Assert.Equal("Draft", first.Data.StateId);
        Assert.Equal("USD", first.Data.AmountDetails.CurrencyId);
        // Due date is order date plus the 30 payment days, compared as a UTC date.
        Assert.Equal(DateTime.UtcNow.Date.AddDays(30), DateTime.Parse(first.Data.AmountDetails.DueDate).ToUniversalTime().Date);
        Assert.Equal([1, 2], first.Data.Items.Select(i => i.LineNo));
        // Line amount is qty × price before VAT: 2×10 = 20 and 1×5 = 5, so the 10% VAT is not in
        // it.
        Assert.Equal([20d, 5d], first.Data.Items.Select(i => i.AmountDetails.Amount.Value));
    }

    [Fact]
    public async Task Update_edits_adds_and_removes_lines_and_returns_the_saved_order()
    {
        var request = NewOrder((2, 10), (1, 5));
        request.CommonReq.CustomFields.Add("Color", "red");
        request.Items[0].CommonReq.ItemCode = "IT-1";
        var added = (await Orders.AddAsync(request)).Data;
        // The header carries only Notes, so the check below shows that fields the update leaves
        // out keep their saved values.
        var update = new CommonEditOrderRequest { Id = added.Id, CommonReq = new EditOrderHeaderRequest { Notes = "edited" } };
        update.Items.Add(new CommonEditOrderItemRequest { CommonReq = new EditOrderItemRequest { Id = added.Items[0].Id, Qty = 3 }, AmountDetails = new CommonOrderLineAmountDto { Price = 10 } });
        update.Items.Add(Line(4, 2));
        update.DeletedItemIds.Add(new DeleteOrderItemRequest { Id = added.Items[1].Id });

        var updated = (await Orders.UpdateAsync(update)).Data;
        var read = (await Orders.GetByIdAsync(new CommonActionByIdReqDto { Id = added.Id })).Data;

        Assert.Equal("edited", updated.Notes);
        // The custom field and item code sent at add survive an update that does not send them.
        Assert.Equal("red", read.CustomFields["Color"]);
        Assert.Equal("IT-1", read.Items.Single(i => i.LineNo == 1).ItemCode);
        Assert.Equal(added.OrderNo, updated.OrderNo);
        foreach (var order in new[] { updated, read })
        {
            // Lines are sorted before comparing because the response order is not asserted.
            var lines = order.Items.OrderBy(i => i.LineNo).ToList();
            Assert.Equal([1, 3], lines.Select(i => i.LineNo));
            Assert.Equal([30d, 8d], lines.Select(i => i.AmountDetails.Amount.Value));
        }
    }

    [Fact]
    public async Task Specific_fields_are_set_on_header_and_lines_looked_up_and_returned()
    {
        var first = (await Orders.AddAsync(NewOrder((1, 10)))).Data;
        var r = NewOrder((1, 10));
        // PreviousOrderId must be the id of an existing order; the first order added above
        // provides one.
        r.SpecificFields.Add(new Dictionary<string, string> { ["CustomerPo"] = "PO-7", ["PreviousOrderId"] = first.Id });
        r.Items[0].CommonReq.SpecificFields.Add("ItemGroupId", "G1");
        var added = (await Orders.AddAsync(r)).Data;

        // Reading the entities in a scope shows the specific fields landed in typed columns: a
        // string, a Guid, and a value on the line.
        var (order, line) = await _host.InScope(async sp =>
        {
            var db = sp.GetRequiredService<CustomSharedDbContext>();
            return (await db.GetEntityByIdAsync<SalesOrder>(added.Id), (await db.GetEntitiesAsync<SalesOrderLine>(l => l.OrderId == Guid.Parse(added.Id))).Single());
        });
        Assert.Equal("PO-7", order.CustomerPo);
        Assert.Equal(Guid.Parse(first.Id), order.PreviousOrderId);
        Assert.Equal("G1", line.ItemGroupId);
        var read = (await Orders.GetByIdAsync(new CommonActionByIdReqDto { Id = added.Id })).Data.SpecificFields;
        // Over gRPC the same values come back as strings in the SpecificFields map.
        Assert.Equal(("PO-7", first.Id), (read["CustomerPo"], read["PreviousOrderId"]));

        // A well-formed GUID naming no order and a malformed value fail with different messages; r
        // still carries its line's ItemGroupId.
        r.SpecificFields["PreviousOrderId"] = Guid.NewGuid().ToString();
        Assert.Contains("PreviousOrderId) is invalid value", await Fails(() => Orders.AddAsync(r).ResponseAsync));
        r.SpecificFields["PreviousOrderId"] = "not-a-guid";
        Assert.Contains("invalid format", await Fails(() => Orders.AddAsync(r).ResponseAsync));
    }

    [Fact]
    public async Task Update_takes_a_new_exchange_rate_only_with_a_new_currency()
    {
        var added = (await Orders.AddAsync(NewOrder((1, 10)))).Data;
        // Sends only currency and rate, so nothing else in the order changes.
        Task<CommonOrderResDtoMessage> Edit(string currency, double rate) => Orders.UpdateAsync(new CommonEditOrderRequest
        {
            Id = added.Id, AmountDetails = new CommonOrderAmountDto { CurrencyId = currency, ExchangeRate = rate }
        }).ResponseAsync;

        // Same currency USD keeps the saved rate 1 and ignores the 3 asked for, while switching to
        // EUR takes the new rate 0.5.
        Assert.Equal(1, (await Edit("USD", 3)).Data.AmountDetails.ExchangeRate);
        var eur = (await Edit("EUR", 0.5)).Data.AmountDetails;
        Assert.Equal(("EUR", 0.5), (eur.CurrencyId, eur.ExchangeRate.Value));
    }

    /// <summary>
    /// Each row pairs an expected substring of the error with a change that spoils an otherwise
    /// valid one-line order; quantity is checked at both zero and a negative value.
    /// </summary>
    public static TheoryData<string, Action<CommonEditOrderRequest>> Invalid => new()
    {
        { "future date", r => r.CommonReq.OrderDate = DateTime.UtcNow.AddDays(2).ToString("o") },
        { "exchange rate", r => r.AmountDetails.ExchangeRate = 0 },
        { "Currency is required", r => r.AmountDetails.CurrencyId = "" },
        { "PaymentTerms and deliveryTerms are required", r => r.CommonReq.PaymentTermsId = "" },
        { "Invalid quantity", r => r.Items[0].CommonReq.Qty = 0 },
        { "Invalid quantity", r => r.Items[0].CommonReq.Qty = -1 },
        { "Item Price is required", r => r.Items[0].AmountDetails.Price = 0 },
        { "Invalid unit factor", r => r.Items[0].CommonReq.UnitFactor = 0 },
    };

    [Theory]
    [MemberData(nameof(Invalid))]
    public async Task Save_validation_refuses_an_invalid_order(string error, Action<CommonEditOrderRequest> spoil)
    {
        var r = NewOrder((1, 10));
        spoil(r);
        Assert.Contains(error, await Fails(() => Orders.AddAsync(r).ResponseAsync));
    }

    [Fact]
    public async Task Save_validation_refuses_a_taken_order_number_and_a_line_of_another_order()
    {
        var added = (await Orders.AddAsync(NewOrder((1, 10)))).Data;
        var again = NewOrder((1, 10));
        // Reusing the number of an existing order is refused with a message containing "exists".
        again.CommonReq.OrderNo = added.OrderNo;
        Assert.Contains("exists", await Fails(() => Orders.AddAsync(again).ResponseAsync));

        var other = (await Orders.AddAsync(NewOrder((1, 10)))).Data;
        var update = new CommonEditOrderRequest { Id = other.Id };
        // A line id that belongs to a different order is refused as not found, not added as a new
        // line.
        update.Items.Add(Line(1, 10, added.Items[0].Id));
        Assert.Contains("Not Found", await Fails(() => Orders.UpdateAsync(update).ResponseAsync));
    }

    [Fact]
    public async Task Delete_removes_a_draft_with_its_lines_and_refuses_a_confirmed_order()
    {
        var draft = (await Orders.AddAsync(NewOrder((1, 10)))).Data;
        var confirmedReq = NewOrder((1, 10));
        // A StateId sent at add puts the order straight into Confirmed.
        confirmedReq.CommonReq.StateId = "Confirmed";
        var confirmed = (await Orders.AddAsync(confirmedReq)).Data;

        Assert.Equal(200, (await Orders.DeleteAsync(new CommonActionByIdReqDto { Id = draft.Id })).Status);
        // After delete, a read by id fails with "Invalid Record Id", and the query below shows the
        // lines went with the header.
        Assert.Contains("Invalid Record Id", await Fails(() => Orders.GetByIdAsync(new CommonActionByIdReqDto { Id = draft.Id }).ResponseAsync));
        Assert.False(await _host.InScope(sp => sp.GetRequiredService<CustomSharedDbContext>().Set<SalesOrderLine>().AnyAsync(l => l.OrderId == Guid.Parse(draft.Id))));
        Assert.Contains("Only draft", await Fails(() => Orders.DeleteAsync(new CommonActionByIdReqDto { Id = confirmed.Id }).ResponseAsync));
    }

    [Fact]
    public async Task Reads_list_page_look_up_and_print_the_orders()
    {
        var a = (await Orders.AddAsync(NewOrder((1, 10)))).Data;
        var b = (await Orders.AddAsync(NewOrder((2, 10)))).Data;
        var ids = new CommonActionByIdsReqDto { Ids = { a.Id } };

        Assert.Equal(a.FullNo, (await Orders.LookupGetByIdAsync(new CommonActionByIdReqDto { Id = a.Id })).Data.Text);
        Assert.Contains((await Orders.GetAllAsync(new CommonGetAllReqDto())).Data.Items, o => o.Id == b.Id);
        Assert.Equal([a.Id], (await Orders.GetAllByIdsAsync(ids)).Data.Items.Select(o => o.Id));
        Assert.Equal([a.Id], (await Orders.LookupGetAllByIdsAsync(ids)).Data.Items.Select(o => o.Id));
        Assert.Contains((await Orders.LookupGetAllAsync(new CommonGetAllReqDto())).Data.Items, o => o.Id == a.Id);
        // Page 1 of size 1 holds one order, while TotalItems counts all of them, at least the two
        // added here.
        var page = (await Orders.GetPageAsync(new CommonGetPageReqDto { PageIndex = 1, PageSize = 1 })).Data;
        Assert.Single(page.Items);
        Assert.True(page.PageInfo.TotalItems >= 2);
        // Searching by b's order number finds b alone.
        Assert.Equal([b.Id], (await Orders.GetPageAsync(new CommonGetPageReqDto { PageIndex = 1, PageSize = 10, Search = b.OrderNo })).Data.Items.Select(o => o.Id));
        Assert.Single((await Orders.LookupGetPageAsync(new CommonGetPageReqDto { PageIndex = 1, PageSize = 1 })).Data.Items);
        var kanban = (await Orders.GetPageKanbanAsync(new CommonGetPageReqDto { PageIndex = 1, PageSize = 50 })).Data;
        // The kanban page answers with page size 5 although 50 was asked, and its orders carry
        // their lines.
        Assert.Equal(5, kanban.PageInfo.PageSize);
        Assert.Contains(kanban.Items, o => o.Id == b.Id && o.Items.Count == 1);
        // With the History filter set to "true", no orders are returned.
        var history = new CommonGetAllReqDto { Filters = { ["History"] = new CommonPropFilterItemDto { Value = "true" } } };
        Assert.Empty((await Orders.GetAllAsync(history)).Data.Items);

        await Orders.PrintAsync(new CommonActionByIdReqDto { Id = a.Id });
        // Each print raises the count, so the second print reports 2; the printed order carries
        // its one line.
        var printed = await Orders.PrintAsync(new CommonActionByIdReqDto { Id = a.Id });
        Assert.Equal(2, printed.Data.Prints);
        Assert.Single(printed.Data.Items);
    }

    [Fact]
    public async Task Record_logs_of_an_order_show_its_add_and_update()
    {
        var added = (await Orders.AddAsync(NewOrder((1, 10)))).Data;
        await Orders.UpdateAsync(new CommonEditOrderRequest { Id = added.Id, CommonReq = new EditOrderHeaderRequest { Notes = "n" } });

        var logs = await Orders.GetDocumentRecordLogsAsync(new GetDocumentRecordLogRequest { RecordId = added.Id });
        // Add and update each write one record log, giving two for this order.
        Assert.Equal(2, logs.Data.PageInfo.TotalItems);
        Assert.Equal(2, logs.Data.Items.Count);
    }

    [Fact]
    public async Task Update_logs_the_changed_lines()
    {
        var added = (await Orders.AddAsync(NewOrder((2, 10)))).Data;
        var update = new CommonEditOrderRequest { Id = added.Id, CommonReq = new EditOrderHeaderRequest() };
        // Only Qty changes, from 2 to 3, with no amount details sent.
        update.Items.Add(new CommonEditOrderItemRequest { CommonReq = new EditOrderItemRequest { Id = added.Items[0].Id, Qty = 3 } });
        Assert.Equal(200, (await Orders.UpdateAsync(update)).Status);

        // The HTTP document-log routes are read with GET; the update entry is found by its
        // description among the add and update logs.
        var page = await _host.Post<JsonElement>("GetPageDocumentLogs", new { docCode = "SALESORDER", recordId = added.Id }, HttpMethod.Get);
        var updateId = page.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("logDescription").GetString() == "Record Updated").GetProperty("id").GetGuid();
        var log = await _host.Post<JsonElement>("GetByIdDocumentLog", new { id = updateId }, HttpMethod.Get);
        // The update log holds a single changed line, and its Qty detail records the old and new
        // values as strings.
        var line = Assert.Single(log.GetProperty("documentLogLines").EnumerateArray());
        var qty = Assert.Single(line.GetProperty("documentLogLineDetails").EnumerateArray(), d => d.GetProperty("propertyName").GetString() == "Qty");
        Assert.Equal(("2", "3"), (qty.GetProperty("prevValue").GetString(), qty.GetProperty("newValue").GetString()));
    }

    [Fact]
    public async Task Order_and_line_numbers_are_the_next_per_doc_code_day_series_and_order()
    {
        var today = DateTime.UtcNow.Date;
        var (n1, n2, n3, lines) = await _host.InScope(async sp =>
        {
            var db = sp.GetRequiredService<CustomSharedDbContext>();
            // With no series, numbering uses the day as yyMMdd and a counter from 1; this call
            // also returns the prefix alone as the second item.
            var n1 = await db.GetOrderNoWithSeries(new SalesOrder { OrderDate = today });
            // The same day's counter continues, so the next number is -2.
            var n2 = await db.GetOrderNo(new SalesOrder { OrderDate = today });
            // Series "A" ignores the date: orders one and two days back take A-1 and A-2 from one
            // counter.
            var n3 = (await db.GetOrderNo(new SalesOrder { OrderDate = today.AddDays(-1) }, Series: "A"), await db.GetOrderNo(new SalesOrder { OrderDate = today.AddDays(-2) }, Series: "A"));
            var a = Guid.NewGuid();
            // Two calls for the same unsaved order in one context give 1 then 2, so the line
            // counter is kept in the context before saving.
            var lines = new[] { await db.GetCurrentLineNoAsync<SalesOrderLine>(f => f.OrderId == a), await db.GetCurrentLineNoAsync<SalesOrderLine>(f => f.OrderId == a) };
            await db.SaveChangesAsync();
            return (n1, n2, n3, lines);
        });
        Assert.Equal(($"{today:yyMMdd}-1", $"{today:yyMMdd}"), n1);
        Assert.Equal($"{today:yyMMdd}-2", n2);
        Assert.Equal(("A-1", "A-2"), n3);
        Assert.Equal([1L, 2L], lines);

        var (next, otherOrder) = await _host.InScope(async sp =>
        {
            var db = sp.GetRequiredService<CustomSharedDbContext>();
            // Saving 7 then 5 keeps the larger value 7 as the maximum, as the check below shows.
            await db.SaveOrderNo("SALESORDER", 7, 2026, "SO");
            await db.SaveOrderNo("SALESORDER", 5, 2026, "SO");
            await db.SaveChangesAsync();
            return (await db.GetOrderNo(new SalesOrder { OrderDate = today }), await db.GetCurrentLineNoAsync<SalesOrderLine>(f => f.OrderId == Guid.NewGuid()));
        });
        // The day series counter is untouched by series SO and moves on to -3.
        Assert.Equal($"{today:yyMMdd}-3", next);
        Assert.Equal(1, otherOrder);
        var max = await _host.InScope(sp => sp.GetRequiredService<CustomSharedDbContext>()
            .GetEntitiesAsync<DocumentMaxNoInfo.Models.DocumentsMaxNo>(f => f.DocCode == "SALESORDER" && f.Series == ";SO"));
        Assert.Equal(7, max.Single().MaxNo);
    }

    [Fact]
    public async Task Entities_by_id_and_by_condition_are_found_staged_before_saved()
    {
        var saved = (await Orders.AddAsync(NewOrder((1, 10)))).Data;
        var (staged, byString, list) = await _host.InScope(async sp =>
        {
            var db = sp.GetRequiredService<CustomSharedDbContext>();
            var order = new SalesOrder { Id = Guid.NewGuid(), Series = "SO", SeriesId = "s", OrderNo = "X1", PaymentTermsId = "p", DeliveryTermsId = "d" };
            db.Add(order);
            (await db.GetEntityByIdAsync<SalesOrder>(saved.Id)).Notes = "changed";
            // Looks up one order by a typed Guid key and the other by a string id.
            return (await db.GetEntityByIdAsync<SalesOrder, Guid>(order.Id), await db.GetEntityByIdAsync<SalesOrder>(saved.Id),
                await db.GetEntitiesAsync<SalesOrder>(f => f.Series == "SO"));
        });
        // Both lookups and the condition query see the unsaved added order and the tracked change
        // to the saved one.
        Assert.Equal("X1", staged.OrderNo);
        Assert.Equal("changed", byString.Notes);
        Assert.Contains(list, o => o.OrderNo == "X1");
        Assert.Contains(list, o => o.Id.ToString() == saved.Id && o.Notes == "changed");
    }

    [Fact]
    public async Task Common_queries_return_the_live_rows_that_match()
    {
        var (enabledOnly, all, count, orders) = await _host.InScope(async sp =>
        {
            var db = sp.GetRequiredService<CustomSharedDbContext>();
            // Two approval models share DocCode "Q" and differ only in IsEnabled.
            db.Add(new ApprovalModels { ModelName = "Q", DocCode = "Q", ApprovalDefinitionId = "on", IsEnabled = true });
            db.Add(new ApprovalModels { ModelName = "Q", DocCode = "Q", ApprovalDefinitionId = "off", IsEnabled = false });
            await db.SaveChangesAsync();
            var q = sp.GetRequiredService<ICustomCommonQueryHelper>();
            var lookup = new CommonGetPageReqDto { Context = { ["lookupContext"] = "{\"route\":1}" } };
            // The first call, with a lookup context and the flag true, returns only the enabled
            // model; the second pages one row of two (TotalPages 2); the count applies its own
            // IsEnabled filter and gives 1.
            return (await q.GetAsync<ApprovalModels>(lookup, true, null, f => f.DocCode == "Q"),
                await q.GetAsync<ApprovalModels, ApprovalModels>(new CommonGetPageReqDto { PageIndex = 1, PageSize = 1 }, false, null, f => f.DocCode == "Q"),
                await q.GetCountAsync<ApprovalModels, Guid>(new CommonGetPageReqDto(), false, null, f => f.DocCode == "Q" && f.IsEnabled),
                await q.GetAsyncV2<SalesOrder, Guid>(new CommonGetPageReqDto(), false, null));
        });
        Assert.Equal(["on"], enabledOnly.Items.Select(m => m.ApprovalDefinitionId));
        Assert.Single(all.Items);
        Assert.Equal(2, all.PageInfo.TotalItems);
        Assert.Equal(2, all.PageInfo.TotalPages);
        Assert.Equal(1, count);
        Assert.NotNull(orders);
    }

    [Fact]
    public async Task Entities_by_condition_leave_out_one_marked_deleted_before_saved()
    {
        var saved = (await Orders.AddAsync(NewOrder((1, 10)))).Data;
        var list = await _host.InScope(async sp =>
        {
            var db = sp.GetRequiredService<CustomSharedDbContext>();
            // The order is marked deleted in the context but not saved, and the condition query
            // already leaves it out.
            db.Remove(await db.GetEntityByIdAsync<SalesOrder>(saved.Id));
            return await db.GetEntitiesAsync<SalesOrder>(f => f.Series == "SO");
        });
        Assert.DoesNotContain(list, o => o.Id.ToString() == saved.Id);
    }
}
