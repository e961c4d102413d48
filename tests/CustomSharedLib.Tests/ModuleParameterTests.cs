/*
 * Tests module parameters through the gRPC service, the HTTP endpoints, the parameter service and
 * the mediator commands. Seed uploads two categories of typed parameters through the service and
 * reads them back by ParamId. AddOrder adds a sales order, so the parameter sourced from
 * SALESORDER has an option to offer. Values builds SetValues requests whose ids may be ParamIds or
 * stored Guid ids. The class fixture keeps one host and database for all tests: Seed leaves stored
 * parameters as they are, and a test that locks a shared parameter unlocks it before ending.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.CommonOrder.Features.ChangingStateCommonOrder.V1;
using CustomSharedLib.ModuleParameterInfo;
using CustomSharedLib.ModuleParameterInfo.Contracts;
using CustomSharedLib.ModuleParameterInfo.Enums;
using CustomSharedLib.ModuleParameterInfo.Features;
using CustomSharedLib.ModuleParameterInfo.Features.AddingModuleParameter.V1;
using CustomSharedLib.ModuleParameterInfo.Features.AlteringModuleParameter.V1;
using CustomSharedLib.ModuleParameterInfo.Models;
using Host;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomSharedLib.Tests;

public class ModuleParameterTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    /// <summary>
    /// A fresh gRPC client per use, created by the fixture.
    /// </summary>
    private ModuleParametersV1.ModuleParametersV1Client Grpc => _host.Grpc<ModuleParametersV1.ModuleParametersV1Client>();

    public ModuleParameterTests(HostFixture host) => _host = host;

    /// <summary>
    /// Each parameter's text is its ParamId plus " text", with the hint "hint". Each option takes
    /// its key, the upper-cased key as value and its position as sort number, so "r", "g" become
    /// r/R/0 and g/G/1.
    /// </summary>
    private static ModuleParametersRequest P(int sortNo, string datatype, string paramId, string defaultValue = null, string sourceDocType = null, params string[] options) =>
        new(sortNo, datatype, paramId, paramId + " text", "hint", defaultValue, sourceDocType,
            options.Select((o, i) => new ModuleParameterOptionsRequest { Key = o, Value = o.ToUpper(), SortNo = i }).ToList(), null);

    /// <summary>Uploads the test parameters through the service (a parameter already stored is left as it is) and
    /// returns them by ParamId.</summary>
    private async Task<Dictionary<string, ModuleParameters>> Seed()
    {
        // General has category sort 2 and Mail sort 1. The types cover integer, numeric, bool,
        // URL, date, dropdown and checkbox lists with options, a dropdown sourced from SALESORDER,
        // a locked integer with default "1" and a numeric with no default.
        var general = new CategoryWithParams(2, "General");
        general.Params.AddRange([P(1, "Integer", "maxLines", "10"), P(2, "Numeric", "rate"), P(3, "Bool", "enabled"), P(4, "URL", "site"),
            P(5, "Date", "start"), P(6, "DropdownList", "color", null, null, "r", "g"), P(7, "CheckboxList", "tags", null, null, "a", "b"),
            P(8, "DropdownList", "order", null, "SALESORDER"), P(9, "Integer", "locked", "1"), P(10, "Numeric", "spare")]);
        var mail = new CategoryWithParams(1, "Mail");
        mail.Params.AddRange([P(1, "Email", "adminMail"), P(2, "Currency", "price")]);
        await _host.InScope(async sp =>
        {
            var service = sp.GetRequiredService<IModuleParameterService>();
            await service.UploadModuleParameters([general, mail]);
            // Locks "locked", so the tests can check that a parameter that may not change is
            // refused or skipped.
            await service.ChangeParameterState("locked", false);
            return 0;
        });
        // Read without tracking and with options included, so the returned objects are detached
        // and carry their option lists.
        return await _host.InScope(async sp => await sp.GetRequiredService<HostDbContext>().Set<ModuleParameters>().AsNoTracking()
            .Include(f => f.ParameterOptions).ToDictionaryAsync(f => f.ParamId));
    }

    private async Task<Guid> AddOrder() => await _host.InScope(async sp =>
    {
        var db = sp.GetRequiredService<HostDbContext>();
        // Only the fields the order needs in order to be saved are set; its Id becomes an option
        // of the "order" parameter.
        var order = new SalesOrder { Id = Guid.NewGuid(), OrderNo = "9", SeriesId = "S", Series = "S", PaymentTermsId = "", DeliveryTermsId = "", CustomerId = "c", OrderDate = DateTime.UtcNow };
        db.Add(order);
        await db.SaveChangesAsync();
        return order.Id;
    });

    private static SetValueModuleParameterRequestV1 Values(params (string id, string value)[] items)
    {
        var request = new SetValueModuleParameterRequestV1();
        // ModuleName is a fixed value; Id carries either a ParamId or a stored Guid id.
        request.Params.AddRange(items.Select(i => new SetValueParamRequestV1 { ModuleName = "x", Id = i.id, TheValue = i.value }));
        return request;
    }

    /// <summary>
    /// Mail's parameters come before General's, and the sourced "order" parameter offers the order
    /// just added. Reading by Guid id, by ParamId and as a lookup is checked. Then one SetValues
    /// call mixes a ParamId and a Guid id, and its reply carries the "order" item, the last of the
    /// two.
    /// </summary>
    [Fact]
    public async Task Parameters_are_listed_read_and_set_over_grpc()
    {
        var stored = await Seed();
        var orderId = await AddOrder();

        var all = await Grpc.GetAllModuleParametersAsync(new GetAllModuleParametersRequestV1 { WithOptions = true });
        Assert.Equal(200, all.Status);
        // Mail (category sort 1) comes before General (2), each by the parameter's own sort number.
        Assert.Equal(new[] { "adminMail", "price", "maxLines" }, all.Data.Items.Take(3).Select(i => i.ParamId));
        var color = all.Data.Items.Single(i => i.ParamId == "color");
        Assert.Equal(("General", 2), (color.CategoryName, color.CategorySortNo));
        Assert.Equal(new[] { "r", "g" }, color.ParameterOptions.OrderBy(o => o.SortNo).Select(o => o.Key));
        Assert.Contains(all.Data.Items.Single(i => i.ParamId == "order").ParameterOptions, o => o.Key == orderId.ToString());

        var byId = await Grpc.GetByIdAsync(new CommonActionByIdReqDto { Id = stored["color"].Id.ToString() });
        Assert.Equal(("color", 2), (byId.Data.ParamId, byId.Data.ParameterOptions.Count));
        var byParamId = await Grpc.GetByParamIdModuleParameterAsync(new GetByParamIdModuleParameterRequestV1 { ParamId = "maxLines", WithOptions = true });
        Assert.Equal(("Integer", "10"), (byParamId.Data.Datatype, byParamId.Data.DefaultValue));
        var lookup = await Grpc.LookupGetByIdAsync(new CommonActionByIdReqDto { Id = stored["rate"].Id.ToString() });
        Assert.Equal((stored["rate"].Id.ToString(), "rate text"), (lookup.Data.Id, lookup.Data.Text));

        var set = await Grpc.SetValuesAsync(Values(("maxLines", "25"), (stored["order"].Id.ToString(), orderId.ToString())));
        Assert.Equal(200, set.Status);
        Assert.Equal(("order", orderId.ToString()), (set.Data.ParamId, set.Data.TheValue));
        // The first item of the same request was stored as well.
        Assert.Equal("25", (await Grpc.GetByParamIdModuleParameterAsync(new GetByParamIdModuleParameterRequestV1 { ParamId = "maxLines" })).Data.TheValue);
    }

    /// <summary>
    /// Custom fields written by the HTTP update come back in all three gRPC replies with exactly
    /// one entry each, and SetValues keeps them while changing the value.
    /// </summary>
    [Fact]
    public async Task A_parameter_with_custom_fields_is_read_and_set_over_grpc()
    {
        var stored = await Seed();
        await _host.Post<JsonElement>("UpdateModuleParameter", new { id = stored["site"].Id, theValue = "https://example.org/a", customFields = new Dictionary<string, string> { ["Unit"] = "%" } }, HttpMethod.Put);

        var byId = await Grpc.GetByIdAsync(new CommonActionByIdReqDto { Id = stored["site"].Id.ToString() });
        var byParamId = await Grpc.GetByParamIdModuleParameterAsync(new GetByParamIdModuleParameterRequestV1 { ParamId = "site" });
        var set = await Grpc.SetValuesAsync(Values(("site", "https://example.org/b")));
        foreach (var read in new[] { byId, byParamId, set })
            Assert.Equal((200, "%", 1), (read.Status, read.Data.CustomFields["Unit"], read.Data.CustomFields.Count));
        Assert.Equal("https://example.org/b", set.Data.TheValue);
    }

    [Fact]
    public async Task Parameters_are_listed_read_set_and_updated_over_http()
    {
        var stored = await Seed();

        // The HTTP list holds every stored parameter, so its length equals the seeded count.
        var all = await _host.Post<JsonElement>("GetAllModuleParameters", new { withOptions = true });
        Assert.Equal(stored.Count, all.GetProperty("items").GetArrayLength());
        // Over HTTP this id is taken as a ParamId, and the reply includes both options.
        var color = await _host.Post<JsonElement>("GetByIdModuleParameter", new { id = "color" }, HttpMethod.Get);
        Assert.Equal(2, color.GetProperty("parameterOptions").GetArrayLength());

        // A checkbox-list value holds several option keys separated by semicolons.
        var set = await _host.Post<JsonElement>("SetValueModuleParameter", new { items = new[] { new { id = "tags", theValue = "a;b" } } }, HttpMethod.Put);
        Assert.Equal("a;b", set.GetProperty("theValue").GetString());

        // The update endpoint stores the text as sent on the URL parameter, although SetValues
        // refuses a value such as "relative/path" for it.
        var updated = await _host.Post<JsonElement>("UpdateModuleParameter", new { id = stored["site"].Id, theValue = "kept as sent", customFields = new { k = "v" } }, HttpMethod.Put);
        Assert.Equal("kept as sent", updated.GetProperty("theValue").GetString());
        var site = await _host.InScope(sp => sp.GetRequiredService<IModuleParameterService>().GetByParamIdModuleParameter("site"));
        Assert.Equal("kept as sent", site.TheValue);
    }

    /// <summary>
    /// Each value breaks its parameter's type: 12.5 is not whole, 3000000000 exceeds the Int32
    /// maximum of 2147483647, "x" and "y;z" are not option keys, and the Guid names no sales order.
    /// The call answers 400 with a ValidationException title, and the stored value must not equal
    /// the refused one.
    /// </summary>
    [Theory]
    [InlineData("maxLines", "12.5")]
    [InlineData("maxLines", "3000000000")]
    [InlineData("rate", "abc")]
    [InlineData("enabled", "yes")]
    [InlineData("site", "relative/path")]
    [InlineData("start", "not a date")]
    [InlineData("adminMail", "a@b")]
    [InlineData("price", "1,23")]
    [InlineData("color", "x")]
    [InlineData("tags", "y;z")]
    [InlineData("order", "5f0c7bb4-0000-0000-0000-000000000000")]
    public async Task A_value_that_does_not_fit_the_data_type_is_refused_and_not_stored(string paramId, string value)
    {
        await Seed();
        var set = await Grpc.SetValuesAsync(Values((paramId, value)));
        Assert.Equal((400, "ValidationException"), (set.Status, set.Title));
        var stored = await _host.InScope(sp => sp.GetRequiredService<IModuleParameterService>().GetByParamIdModuleParameter(paramId));
        Assert.NotEqual(value, stored.TheValue);
    }

    /// <summary>
    /// Values that fit their type: a negative integer, a decimal, a leap day, a currency amount
    /// with symbol and group separator, and an existing option key. An empty value clears the
    /// parameter, which then reads back as null.
    /// </summary>
    [Theory]
    [InlineData("maxLines", "-7")]
    [InlineData("rate", "2.5")]
    [InlineData("enabled", "true")]
    [InlineData("site", "https://example.org/a")]
    [InlineData("start", "2024-02-29")]
    [InlineData("adminMail", "admin@example.org")]
    [InlineData("price", "$1,234.56")]
    [InlineData("color", "g")]
    [InlineData("maxLines", "")]
    public async Task A_value_that_fits_the_data_type_is_stored(string paramId, string value)
    {
        await Seed();
        var set = await Grpc.SetValuesAsync(Values((paramId, value)));
        Assert.Equal(200, set.Status);
        var stored = await _host.InScope(sp => sp.GetRequiredService<IModuleParameterService>().GetByParamIdModuleParameter(paramId));
        Assert.Equal(value == "" ? null : value, stored.TheValue);
    }

    /// <summary>
    /// For the locked parameter, the HTTP update fails with a message, while SetValues answers 200
    /// and skips it. An unknown ParamId or Guid id gives 404, and LookupGetById answers 400 when
    /// given a ParamId instead of a Guid.
    /// </summary>
    [Fact]
    public async Task A_parameter_that_cannot_change_is_refused_or_skipped()
    {
        var stored = await Seed();

        // Sent as a raw request, so the failing status and body can be read directly.
        var update = await _host.CreateClient().SendAsync(new HttpRequestMessage(HttpMethod.Put, "/api/t1/x/UpdateModuleParameter/v1")
            { Content = System.Net.Http.Json.JsonContent.Create(new { id = stored["locked"].Id, theValue = "2" }) });
        Assert.False(update.IsSuccessStatusCode);
        Assert.Contains("Could not change value", await update.Content.ReadAsStringAsync());

        // SetValues skips it: nothing changed, so no item comes back.
        var set = await Grpc.SetValuesAsync(Values(("locked", "2")));
        Assert.Equal(200, set.Status);
        // The item may be null or empty, so either is accepted.
        Assert.True(string.IsNullOrEmpty(set.Data?.ParamId));
        var unknown = await Grpc.SetValuesAsync(Values(("nope", "1")));
        Assert.Equal(404, unknown.Status);
        var missing = await Grpc.GetByIdAsync(new CommonActionByIdReqDto { Id = Guid.NewGuid().ToString() });
        Assert.Equal((404, "NotFoundException"), (missing.Status, missing.Title));
        Assert.Equal(400, (await Grpc.LookupGetByIdAsync(new CommonActionByIdReqDto { Id = "maxLines" })).Status);
        // The refused attempts left the default unchanged.
        Assert.Equal("1", (await _host.InScope(sp => sp.GetRequiredService<IModuleParameterService>().GetByParamIdModuleParameter("locked"))).DefaultValue);
    }

    /// <summary>
    /// Uses the service within one scope: reading with options, typed values, conversion, listing,
    /// options from the source document and locking. "rate" is locked near the end and unlocked
    /// afterwards, because other tests in this class set it.
    /// </summary>
    [Fact]
    public async Task The_service_reads_converts_lists_and_changes_parameters_for_a_host_service()
    {
        await Seed();
        var orderId = await AddOrder();
        await _host.InScope(async sp =>
        {
            var service = sp.GetRequiredService<IModuleParameterService>();
            Assert.IsType<ModuleParameterService>(service);

            var color = await service.GetByParamIdModuleParameter("color");
            Assert.Equal(new[] { "r", "g" }, color.ParameterOptions.OrderBy(o => o.SortNo).Select(o => o.Key));
            Assert.Null(await service.GetByParamIdModuleParameter("nope"));
            // The stored value wins over the default; without either there is no value.
            Assert.Equal(1, await service.GetByParamIdModuleParameterValue<int>("locked"));
            Assert.Null(await service.GetByParamIdModuleParameterValue<double>("spare"));
            // Conversion gives the typed value, or null both for text that does not parse and for
            // an empty string.
            Assert.Equal((true, null, null), (service.ConvertParameterValue<bool>("True"), service.ConvertParameterValue<int>("x"), service.ConvertParameterValue<int>("")));

            var all = await service.GetAllModuleParams();
            Assert.Equal("adminMail", all[0].ParamId);
            var order = all.Single(p => p.ParamId == "order");
            Assert.Contains(order.ParameterOptions, o => o.Key == orderId.ToString());

            // With ValidateValue only the stored value is looked up, and an unknown one gives null.
            order.TheValue = orderId.ToString();
            // With ValidateValue set, only the option for the stored value comes back. An id that
            // names no order gives null rather than an empty list.
            Assert.Equal(orderId.ToString(), Assert.Single(service.GetParamOptionFromSourceDocType(order, true)).Key);
            order.TheValue = Guid.NewGuid().ToString();
            Assert.Null(service.GetParamOptionFromSourceDocType(order, true));

            await service.ChangeParameterState("rate", false);
            return 0;
        });
        Assert.False((await _host.InScope(sp => sp.GetRequiredService<IModuleParameterService>().GetByParamIdModuleParameter("rate"))).CanChange);
        // Restores CanChange for "rate", so later tests can set it.
        await _host.InScope(async sp => { await sp.GetRequiredService<IModuleParameterService>().ChangeParameterState("rate", true); return 0; });
    }

    /// <summary>
    /// The first form takes an explicit id and stores a custom-fields JSON and one option; its
    /// result keeps the id, shows MaxValue 9 from 9m and reports ValidationLevel "Both". The second
    /// form lands in the same "Extra" category and keeps "Warning".
    /// </summary>
    [Fact]
    public async Task AddModuleParameter_in_both_shapes_and_AlterModuleParameter_work_through_the_mediator()
    {
        await Seed();
        var id = Guid.NewGuid();
        var added = await _host.InScope(sp => sp.GetRequiredService<IMediator>().Send(new AddModuleParameter(id, "Extra", 3, 3, "Numeric", "1.5", "h",
            "ratio", "Ratio", null, null, ParameterLevel.Tenant, 0m, 9m, "{\"unit\":\"%\"}", null, null, null,
            [new ParamOptions { Key = "k", Value = "v" }])));
        Assert.Equal((id, "Numeric", 9d, "Both"), (added.Id, added.Datatype, added.MaxValue, added.ValidationLevel));

        var second = await _host.InScope(sp => sp.GetRequiredService<IMediator>().Send(new AddModuleParameter("Extra", "Text", "motto", "Motto", "", "hi", null,
            "Warning", null, null, 5, 1, null, null, ParameterLevel.User, null, null, null)));
        var stored = await _host.InScope(async sp => await sp.GetRequiredService<HostDbContext>().Set<ModuleParameters>().AsNoTracking()
            .Include(f => f.ParameterOptions).Where(f => f.ParamId == "ratio" || f.ParamId == "motto").ToDictionaryAsync(f => f.ParamId));
        Assert.Equal(("%", "k", 1), (stored["ratio"].CustomFields["unit"], stored["ratio"].ParameterOptions.Single().Key, stored["motto"].SortNo));
        Assert.Equal(stored["ratio"].CategoryId, stored["motto"].CategoryId);
        Assert.Equal(("Warning", second.Id), (stored["motto"].ValidationLevel, stored["motto"].Id));

        // The same ParamId or text again gives back the stored parameter; repeated option keys and a missing name are refused.
        var again = await _host.InScope(sp => sp.GetRequiredService<IMediator>().Send(new AddModuleParameter("Extra", "Text", "MOTTO ", "other", "", "", null, null, null, null, 1, 1, null, null, ParameterLevel.User, null, null, null)));
        // "MOTTO " differs only in case and a trailing space, yet it returns the stored parameter
        // instead of adding a new one.
        Assert.Equal(second.Id, again.Id);
        // Two options with the key "a" make the command fail validation.
        await Assert.ThrowsAsync<BuildingBlocks.Exceptions.ValidationException>(() => _host.InScope(sp => sp.GetRequiredService<IMediator>().Send(new AddModuleParameter("Extra", "Text", "dup", "Dup", "", "", null, null, null, null, 1, 1, null, null, ParameterLevel.User,
            [new ParamOptions { Key = "a" }, new ParamOptions { Key = "a" }], null, null))));

        // AlterModuleParameter changes CanChange, and the service sees the change. A ParamId with
        // no parameter raises ServiceDomainException.
        var altered = await _host.InScope(sp => sp.GetRequiredService<IMediator>().Send(new AlterModuleParameter("motto", false)));
        Assert.False(altered.CanChange);
        Assert.False((await _host.InScope(sp => sp.GetRequiredService<IModuleParameterService>().GetByParamIdModuleParameter("motto"))).CanChange);
        await Assert.ThrowsAsync<BuildingBlocks.Exceptions.ServiceDomainException>(() => _host.InScope(sp => sp.GetRequiredService<IMediator>().Send(new AlterModuleParameter("nope", true))));
    }

    /// <summary>
    /// Each empty required value is reported under its own key, compared in sorted order, and
    /// nothing is saved.
    /// </summary>
    [Fact]
    public async Task AddModuleParameter_refuses_empty_category_name_param_id_and_text()
    {
        var refused = await Assert.ThrowsAsync<BuildingBlocks.Exceptions.ValidationException>(() => _host.InScope(sp => sp.GetRequiredService<IMediator>().Send(
            new AddModuleParameter("", "Text", "", "", "", "", null, null, null, null, 1, 1, null, null, ParameterLevel.User, null, null, null))));
        Assert.Equal(new[] { "CategoryName", "ParamId", "ParamText" }, refused.Errors.Keys.Order());
        Assert.False(await _host.InScope(sp => sp.GetRequiredService<HostDbContext>().Set<ModuleParameters>().AnyAsync(f => f.ParamId == "")));
    }

    /// <summary>
    /// Validating a create for a new SalesOrder id must finish without throwing. ActivatorUtilities
    /// needs every constructor argument of the change-state handler from the scope, so creating it
    /// shows the validator is registered.
    /// </summary>
    [Fact]
    public async Task The_v1_change_state_handler_gets_the_default_module_settings_validator()
    {
        await _host.InScope(async sp =>
        {
            var validator = sp.GetRequiredService<IModuleSettingsValidator>();
            await validator.ValidateAsync<SalesOrder>(EnumOperationType.Create, Guid.NewGuid(), sp.GetRequiredService<HostDbContext>(), sp.GetRequiredService<IModuleParameterService>());
            Assert.NotNull(ActivatorUtilities.CreateInstance<ChangeStateCommonOrderHandler<SalesOrder, SalesOrderLine>>(sp));
            return 0;
        });
    }
}
