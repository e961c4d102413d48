/*
 * Integration tests for the approval matrix, run against a shared HostFixture in three ways: its
 * gRPC client, its HTTP endpoints, and IApprovalMatrixHelper resolved inside a host scope. Because
 * the fixture is shared by every test in the class, most tests first call Matrix to wipe and
 * reseed the rows, so their results depend only on their own data. Send clears the InProcessBus's
 * published list before a helper call and then expects exactly one approval request event. Stored
 * state is always checked in a fresh InScope call, so it reflects what was saved rather than what
 * one scope still tracks.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.EventBus;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using BuildingBlocks.ServiceContracts.IntegrationEvents.WorkflowService.ApprovalInstances;
using CustomSharedLib.ApprovalMatrixIntegration;
using CustomSharedLib.ApprovalMatrixIntegration.Features;
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using CustomSharedLib.Enums;
using CustomSharedLib.Extensions;
using Host;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomSharedLib.Tests;

public class ApprovalMatrixTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    /// <summary>
    /// Fetched from the fixture on every access, so each use gets the fixture's current client.
    /// </summary>
    private ApprovalMatrixDefinitionV1.ApprovalMatrixDefinitionV1Client Grpc => _host.Grpc<ApprovalMatrixDefinitionV1.ApprovalMatrixDefinitionV1Client>();

    public ApprovalMatrixTests(HostFixture host) => _host = host;

    /// <summary>Empties tblApprovalModels and stores the given rows, so each test sees only its own.</summary>
    private Task<int> Matrix(params ApprovalModels[] rows) => _host.InScope(async sp =>
    {
        var db = sp.GetRequiredService<HostDbContext>();
        // ExecuteDeleteAsync deletes in the database without loading or tracking rows, so the
        // AddRange that follows starts from an empty table.
        await db.Set<ApprovalModels>().ExecuteDeleteAsync();
        db.AddRange(rows);
        return await db.SaveChangesAsync();
    });

    /// <summary>
    /// The templates' placeholders are filled by the helper at send time; the SendEvent test shows
    /// {{host}}/so/{{id}} becoming localhost/so/&lt;order id&gt;.
    /// </summary>
    private static ApprovalModels Row(string definitionId, double amount, string modelName = "SalesOrder") =>
        new("x", modelName, "SALESORDER", definitionId, "Order {{orderNo}}", "See {{url}}", "{{host}}/so/{{id}}", amount, "") { Id = Guid.NewGuid() };

    /// <summary>
    /// The default amount of 10 is what the bad-values test expects to survive a rejected update.
    /// </summary>
    private static AddApprovalMatrixReqDto AddReq(string model, string definitionId, double amount = 10) =>
        new() { ModelName = model, ApprovalDefinitionId = definitionId, Amount = amount, Subject = "s", Details = "d" };

    private Task<int> Count() => _host.InScope(sp => sp.GetRequiredService<HostDbContext>().Set<ApprovalModels>().CountAsync());

    [Fact]
    public async Task Matrix_rows_are_added_changed_paged_and_removed_over_grpc()
    {
        await Matrix();
        var added = await Grpc.AddAsync(AddReq("ProductionOrder", "def-a", 100));
        await Grpc.AddAsync(AddReq("SalesQuotation", "def-b", 50));
        // DocCode is derived by the server from the model name; the Theory below lists each
        // model's code.
        Assert.Equal(200, added.Status);
        Assert.Equal("ProdOrdr", added.Data.DocCode);

        // Only the amount is sent: the other fields keep their stored values.
        var updated = await Grpc.UpdateAsync(new UpdateApprovalMatrixReqDto { Id = added.Data.Id, Amount = 250 });
        Assert.Equal(200, updated.Status);
        var read = await Grpc.GetByIdAsync(new CommonActionByIdReqDto { Id = added.Data.Id });
        // IsEnabled reads true even though neither request set it.
        Assert.Equal((250d, true, "def-a", "s"), (read.Data.Amount, read.Data.IsEnabled, read.Data.ApprovalDefinitionId, read.Data.Subject));

        // Sorting Amount descending gives def-a (250 after the update) before def-b (50).
        var all = await Grpc.GetAllAsync(new CommonGetAllReqDto { Orders = { ["Amount"] = CommonPropOrderValue.Desc } });
        Assert.Equal(new[] { "def-a", "def-b" }, all.Data.Items.Select(i => i.ApprovalDefinitionId));
        // Lookup items carry the model name as their Text.
        var lookup = await Grpc.LookupGetAllAsync(new CommonGetAllReqDto());
        Assert.Contains(lookup.Data.Items, i => i.Id == added.Data.Id && i.Text == "ProductionOrder");

        // Ascending by amount gives def-b (50), then def-a (250). With one item per page, page 2
        // holding def-a shows that PageIndex starts at 1.
        var page = await Grpc.GetPageAsync(new CommonGetPageReqDto { PageIndex = 2, PageSize = 1, Orders = { ["Amount"] = CommonPropOrderValue.Asc } });
        Assert.Equal(200, page.Status);
        Assert.Equal("def-a", Assert.Single(page.Data.Items).ApprovalDefinitionId);
        // Two stored rows at page size 1 give TotalItems 2 and TotalPages 2.
        Assert.Equal((2, 1, 2, 2), (page.Data.PageInfo.PageIndex, page.Data.PageInfo.PageSize, page.Data.PageInfo.TotalItems, page.Data.PageInfo.TotalPages));

        var deleted = await Grpc.DeleteAsync(new CommonActionByIdReqDto { Id = added.Data.Id });
        Assert.Equal((200, "def-a"), (deleted.Status, deleted.Data.ApprovalDefinitionId));
        // Only the def-b row is left after the delete.
        Assert.Equal(1, await Count());
    }

    [Fact]
    public async Task Matrix_rows_are_added_changed_paged_and_removed_over_http()
    {
        await Matrix();
        var added = await _host.Post<JsonElement>("AddApprovalMatrix", new { modelName = "SalesOrder", approvalDefinitionId = "def-h", amount = 5, subject = "s", details = "d", url = "http://u" });
        var id = added.GetProperty("id").GetString();

        // The PUT sends no amount, so the amount keeps its stored 5.
        var updated = await _host.Post<JsonElement>("UpdateApprovalMatrix", new { id, notes = "n", isEnabled = false }, HttpMethod.Put);
        Assert.Equal(("n", false, 5d), (updated.GetProperty("notes").GetString(), updated.GetProperty("isEnabled").GetBoolean(), updated.GetProperty("amount").GetDouble()));

        var read = await _host.Post<JsonElement>("GetByIdApprovalMatrix", new { id });
        Assert.Equal(("SALESORDER", "http://u", false), (read.GetProperty("docCode").GetString(), read.GetProperty("url").GetString(), read.GetProperty("isEnabled").GetBoolean()));
        var all = await _host.Post<JsonElement>("GetAllApprovalMatrix", new { });
        Assert.Equal(1, all.GetProperty("items").GetArrayLength());
        var page = await _host.Post<JsonElement>("GetPageApprovalMatrix", new { });
        Assert.Equal(1, page.GetProperty("pageInfo").GetProperty("totalItems").GetInt32());
        // A page request with an empty body falls back to a page size of 10.
        Assert.Equal(10, page.GetProperty("pageInfo").GetProperty("pageSize").GetInt32());

        await _host.Post<JsonElement>("DeleteApprovalMatrix", new { id });
        Assert.Equal(0, await Count());
    }

    [Fact]
    public async Task Duplicates_unknown_ids_and_bad_values_come_back_as_error_statuses()
    {
        await Matrix();
        Assert.Equal(200, (await Grpc.AddAsync(AddReq("ProductionOrder", "dup"))).Status);

        var duplicate = await Grpc.AddAsync(AddReq("ProductionOrder", "dup"));
        // The duplicate is refused with its message under the ValidationException key, not under a
        // field name.
        Assert.Equal((400, "ValidationException"), (duplicate.Status, duplicate.Title));
        Assert.Contains("already exists", duplicate.Errors["ValidationException"]);

        // A model the enum has but the switch does not: keyed by ModelName.
        var unknownModel = await Grpc.AddAsync(AddReq("CreditNote", "x"));
        Assert.Equal(400, unknownModel.Status);
        Assert.Contains("CreditNote", unknownModel.Errors["ModelName"]);
        // A negative amount is refused on add.
        Assert.Equal(400, (await Grpc.AddAsync(AddReq("ProductionOrder", "neg", -1))).Status);
        // Single proves that the refused adds (the duplicate, CreditNote, and the negative amount)
        // stored nothing; only the first dup row exists.
        var stored = (await Grpc.GetAllAsync(new CommonGetAllReqDto())).Data.Items.Single();
        Assert.Equal(400, (await Grpc.UpdateAsync(new UpdateApprovalMatrixReqDto { Id = stored.Id, Amount = -1 })).Status);
        // The refused update left the amount at AddReq's default of 10.
        Assert.Equal(10, (await Grpc.GetByIdAsync(new CommonActionByIdReqDto { Id = stored.Id })).Data.Amount);

        var missing = Guid.NewGuid().ToString();
        var update = await Grpc.UpdateAsync(new UpdateApprovalMatrixReqDto { Id = missing, Amount = 1 });
        // An unknown id is a 400 ServiceDomainException for update, with the id quoted under the
        // Id key, but a 404 NotFoundException for a read.
        Assert.Equal((400, "ServiceDomainException"), (update.Status, update.Title));
        Assert.Contains(missing, update.Errors["Id"]);
        var read = await Grpc.GetByIdAsync(new CommonActionByIdReqDto { Id = missing });
        Assert.Equal((404, "NotFoundException"), (read.Status, read.Title));
        Assert.Equal(400, (await Grpc.DeleteAsync(new CommonActionByIdReqDto { Id = missing })).Status);
        // A malformed id is a 400 rather than a 404.
        Assert.Equal(400, (await Grpc.GetByIdAsync(new CommonActionByIdReqDto { Id = "not-a-guid" })).Status);
        Assert.Equal(1, await Count());
    }

    [Theory]
    [InlineData("PurchaseOrder", "PO")]
    [InlineData("PurchaseInvoice", "PI")]
    [InlineData("PurchaseReturn", "PR")]
    [InlineData("ServicePurchaseOrder", "PO")]
    [InlineData("SalesOrder", "SALESORDER")]
    [InlineData("SalesQuotation", "SALESQUOT")]
    [InlineData("InventoryAdjustment", "INVADJUST")]
    [InlineData("InventoryCycleCount", "INVCYCOUNT")]
    [InlineData("InventoryTransfer", "INVTRANS")]
    [InlineData("ConsumptionRequest", "CONSUMREQUEST")]
    [InlineData("ProductionOrder", "ProdOrdr")]
    public async Task An_add_without_url_takes_the_models_url_from_the_helpers_table(string model, string docCode)
    {
        var added = await Grpc.AddAsync(AddReq(model, "url-" + model));
        Assert.Equal(200, added.Status);
        Assert.Equal(docCode, added.Data.DocCode);
        // No url is sent, so the stored Url must equal the helper's _ModelUrl entry for the same
        // model name.
        Assert.Equal(ApprovalMatrixHelper._ModelUrl[model], added.Data.Url);
    }

    [Fact]
    public async Task SendEvent_picks_the_smallest_covering_row_and_publishes_the_request()
    {
        // The thresholds are 1000, 5000 and 20000 for SalesOrder, plus one SalesOrderReturn row.
        await Matrix(Row("def-1000", 1000), Row("def-5000", 5000), Row("def-20000", 20000), Row("def-return", 99999, "SalesOrderReturn"));
        var orderId = Guid.NewGuid().ToString();

        // An amount of 3200 is above 1000 but not above 5000, so def-5000 is the smallest row that
        // covers it.
        var published = await Send(h => h.SendEvent(new SalesOrder { OrderNo = "7" }, orderId, "inst-1", "SO-7", 3200));

        // The event's Id is the order id passed in, and RecordId is the instance id.
        Assert.Equal((Guid.Parse(orderId), "def-5000", "SalesOrder", "inst-1"), (published.Id, published.ApprovalDefinitionId, published.ModelName, published.RecordId));
        // {{orderNo}} takes the document number argument SO-7, not the order's OrderNo of 7. The
        // host text here has no scheme.
        Assert.Equal(("Order SO-7", $"See localhost/so/{orderId}", $"localhost/so/{orderId}"), (published.Subject, published.Details, published.Url));
        // Context holds the order serialized as JSON.
        Assert.Contains("\"OrderNo\":\"7\"", published.Context);

        // Return orders only match rows named for returns; an amount above every threshold is refused.
        Assert.Equal("def-return", (await Send(h => h.SendEvent(new SalesOrder(), orderId, "i", "n", -50000, isReturnOrder: true))).ApprovalDefinitionId);
        // 20001 is above the highest threshold of 20000, so the send throws.
        await Assert.ThrowsAsync<BuildingBlocks.Exceptions.ValidationException>(() => Send(h => h.SendEvent(new SalesOrder(), orderId, "i", "n", 20001)));
    }

    [Fact]
    public async Task SendEventV2_and_GetEvent_choose_by_amount_or_by_the_given_definition()
    {
        await Matrix(Row("def-1000", 1000), Row("def-5000", 5000));
        var template = new ApprovalTemplateDto { Id = Guid.NewGuid().ToString(), OrderNo = "SO-9" };

        // 800 is within 1000, so def-1000 is chosen; SendEventV2 returns true once it has
        // published.
        var published = await Send(async h => Assert.True(await h.SendEventV2<SalesOrder>(template, "inst-2", 800, details: "{{orderNo}} at {{url}}")));
        Assert.Equal(("def-1000", "inst-2", "Order SO-9"), (published.ApprovalDefinitionId, published.RecordId, published.Subject));
        Assert.Equal($"http://localhost/so/{template.Id}", published.Url);
        // The details argument replaces the row's template; {{url}} is filled with the resolved
        // Url.
        Assert.Equal($"SO-9 at {published.Url}", published.Details);

        var chosen = await _host.InScope(sp => sp.GetRequiredService<IApprovalMatrixHelper>().GetEvent<SalesOrder, ApprovalTemplateDto>(template, "i", 800, approvalDefinitionId: "def-5000"));
        // The given definition id wins even though 800 on its own would pick def-1000.
        Assert.Equal("def-5000", chosen.ApprovalDefinitionId);
        // Above every threshold GetEvent refuses the amount rather than taking the lowest row.
        await Assert.ThrowsAsync<BuildingBlocks.Exceptions.ValidationException>(() => _host.InScope(sp => sp.GetRequiredService<IApprovalMatrixHelper>().GetEvent<SalesOrder, ApprovalTemplateDto>(template, "i", 9000, showWarning: false)));

        // No row for the doc code: false without a warning, a warning to confirm otherwise.
        await Matrix();
        // The table is empty here, so the SalesOrder doc code has no row.
        Assert.False(await _host.InScope(sp => sp.GetRequiredService<IApprovalMatrixHelper>().SendEventV2<SalesOrder>(template, "i", 1, showWarning: false)));
        await Assert.ThrowsAsync<BuildingBlocks.Exceptions.WarningException>(() => _host.InScope(sp => sp.GetRequiredService<IApprovalMatrixHelper>().SendEventV2<SalesOrder>(template, "i", 1)));
    }

    /// <summary>Runs the helper call in a host scope and returns the one approval request it published.</summary>
    private async Task<RequestForApprovalInstanceCreatedIntegrationEvent> Send(Func<IApprovalMatrixHelper, Task> call)
    {
        var bus = _host.Services.GetRequiredService<InProcessBus>();
        bus.Published.Clear();
        // InScope needs a result, hence the return 0.
        await _host.InScope(async sp => { await call(sp.GetRequiredService<IApprovalMatrixHelper>()); return 0; });
        // Clearing the bus first means Assert.Single sees only this call's events.
        return Assert.IsType<RequestForApprovalInstanceCreatedIntegrationEvent>(Assert.Single(bus.Published));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ApproveRecord_moves_the_order_found_by_its_instance_to_approved_and_released_when_asked(bool thenRelease)
    {
        var instance = Guid.NewGuid().ToString();
        var orderId = await _host.InScope(async sp =>
        {
            var db = sp.GetRequiredService<HostDbContext>();
            // The order starts confirmed and sent for approval, carrying the instance id that
            // ApproveRecord looks it up by.
            var order = new SalesOrder { Id = Guid.NewGuid(), OrderNo = "1", SeriesId = "S", Series = "S", PaymentTermsId = "", DeliveryTermsId = "", CustomerId = "c", OrderDate = DateTime.UtcNow, IsReturnOrder = false, IsConfirmed = true, SentToApprove = true, ApprovalInstanceId = instance };
            db.Add(order);
            await db.SaveChangesAsync();
            return order.Id;
        });

        await _host.InScope(async sp =>
        {
            // thenRelease decides whether the approved order is also released.
            await sp.GetRequiredService<IApprovalMatrixHelper>().ApproveRecord<SalesOrder, SalesOrderLine>(EnumOrderModule.Sales, EnumOrderMovementTypes.SO,
                CustomTransactionStatus.Approved.ToString(), instance, thenRelease);
            return 0;
        });

        // An instance no order carries is left alone.
        await _host.InScope(async sp =>
        {
            // No order carries "unknown", so this call must change nothing, including the order
            // approved above.
            await sp.GetRequiredService<IApprovalMatrixHelper>().ApproveRecord<SalesOrder, SalesOrderLine>(EnumOrderModule.Sales, EnumOrderMovementTypes.SO,
                CustomTransactionStatus.Approved.ToString(), "unknown");
            return 0;
        });

        // The order is read in a new scope without tracking, so this is the saved state.
        var stored = await _host.InScope(sp => sp.GetRequiredService<HostDbContext>().Set<SalesOrder>().AsNoTracking().SingleAsync(o => o.Id == orderId));
        // A null IsApproved or IsReleased counts as false. IsReleased must match thenRelease.
        Assert.Equal((true, thenRelease), (stored.IsApproved ?? false, stored.IsReleased ?? false));
    }
}
