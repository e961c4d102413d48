/*
 * Checks warning ignores end to end: an ignore is stored over gRPC or HTTP, then CanIgnoreWarning
 * on IWarningIgnoreService either passes when a stored ignore matches or throws WarningException
 * carrying a body that describes the ignore to send. Ignores for another module are published on
 * the in-process bus and not stored here, while incoming ignore events for this module are stored
 * once even when delivered twice, with a ConsumedEvents row per event id.
 */
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.Core;
using BuildingBlocks.EventBus;
using BuildingBlocks.Exceptions;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations;
using CustomSharedLib.ConsumeEvents.Models;
using CustomSharedLib.WarningIgnoreInfo.Contracts;
using CustomSharedLib.WarningIgnoreInfo.Models;
using Host;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace CustomSharedLib.Tests;

public class WarningIgnoreTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    private GrpcWarningIgnore.GrpcWarningIgnoreClient Client => _host.Grpc<GrpcWarningIgnore.GrpcWarningIgnoreClient>();

    public WarningIgnoreTests(HostFixture host) => _host = host;

    /// <summary>
    /// Every check uses the same model name and message, so only transaction ids and value vary.
    /// </summary>
    private Task<bool> CanIgnore(string[] transactionIds, string value) => _host.InScope(sp =>
        Task.FromResult(sp.GetRequiredService<IWarningIgnoreService>().CanIgnoreWarning("SalesOrder", transactionIds, value, "Stock is short")));

    /// <summary>
    /// Counts stored ignores whose TransactionId matches exactly.
    /// </summary>
    private Task<int> Stored(string transactionId) => _host.InScope(sp =>
        sp.GetRequiredService<HostDbContext>().Set<WarningIgnores>().CountAsync(w => w.TransactionId == transactionId));

    [Fact]
    public async Task Warning_ignore_of_this_module_is_stored_over_grpc_and_lets_the_warning_pass()
    {
        // The ids are sent joined by a comma, and model "x" is handled by this module, so the
        // ignore is stored locally.
        var res = await Client.AddAsync(new AddWarningIgnoreRequest { TransactionId = "g1,g2", ModelName = "x", TheValue = "qty>stock", OtherDetails = "d" });
        Assert.Equal(200, res.Status);
        Assert.Equal(1, await Stored("g1,g2"));
        // Both ids together match, and the value matches despite different case and surrounding
        // spaces.
        Assert.True(await CanIgnore(["g1", "g2"], " QTY>STOCK "));
    }

    [Fact]
    public async Task Warning_ignore_of_this_module_is_stored_over_http()
    {
        Assert.True(await _host.Post<bool>("AddWarningIgnore", new { transactionId = "h1", modelName = "x", theValue = "v" }));
        Assert.True(await CanIgnore(["h1"], "v"));
    }

    [Fact]
    public async Task Without_a_stored_ignore_the_warning_is_thrown_as_428_with_its_json_body()
    {
        // With no stored ignore, the call throws with status 428.
        var ex = await Assert.ThrowsAsync<WarningException>(() => CanIgnore(["n1"], "v"));
        Assert.Equal(428, (int)ex.StatusCode);
        Assert.Equal("Stock is short", ex.Errors["Message"].Single());
        // WarningBody is JSON carrying the transaction id, model and value that an ignore request
        // needs to resend.
        var body = JObject.Parse(ex.Errors["WarningBody"].Single());
        Assert.Equal(("n1", "x", "v"), ((string)body["TransactionId"], (string)body["ModelName"], (string)body["TheValue"]));
    }

    [Fact]
    public async Task Another_modules_ignore_goes_to_the_bus_and_an_ignore_for_this_module_is_consumed_once()
    {
        var res = await Client.AddAsync(new AddWarningIgnoreRequest { TransactionId = "o1", ModelName = "Inventory", TheValue = "v" });
        Assert.Equal(200, res.Status);
        // The in-process bus records what was published, so the event for the "Inventory" model
        // can be found there.
        var published = _host.Services.GetRequiredService<InProcessBus>().Published.OfType<WarningIgnoreIntegrationEvent>();
        Assert.Contains(published, e => e.TransactionId == "o1" && e.ModelName == "Inventory");
        // this module's consumer leaves another module's ignore to that module
        Assert.Equal(0, await Stored("o1"));

        // another module sends an ignore for this module, and the bus delivers it twice
        var incoming = new WarningIgnoreIntegrationEvent { ModelName = "x", TransactionId = "o2", TheValue = "v" };
        // The same event, with the same EventId, is dispatched twice in separate scopes.
        for (var i = 0; i < 2; i++)
            await _host.InScope(async sp => { await sp.GetRequiredService<IEventDispatcher>().SendAsync(incoming); return 0; });
        Assert.Equal(1, await Stored("o2"));
        // Exactly one consumed-event record exists, keyed by the event id as a string.
        Assert.Equal(1, await _host.InScope(sp => sp.GetRequiredService<HostDbContext>().Set<ConsumedEvents>().CountAsync(c => c.eventId == incoming.EventId.ToString())));
        Assert.True(await CanIgnore(["o2"], "v"));
    }
}
