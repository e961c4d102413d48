/*
 * Drives dynamic fields through the gRPC field client, the named HTTP endpoints and the in-process
 * host service, and every test builds its own category first. A field names its document either by
 * numeric DocumentId or by DocCode. List datatypes carry options, which updates add, rewrite by
 * option id or remove through DeletedOptions. The rule test starts from one valid request and
 * changes a single property for each refusal, matching a fragment of the joined error messages.
 * The last test works inside fixture scopes to show that the host service stages changes and
 * stores nothing until the caller saves the context.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Contracts;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldCategoryInfo.Features.AddingDynamicFieldCategory.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.AddingDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features.UpdatingDynamicField.V1;
using CustomSharedLib.DynamicFieldInfo.Models;
using Host;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomSharedLib.Tests;

public class DynamicFieldTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    private GrpcDynamicField.GrpcDynamicFieldClient Client => _host.Grpc<GrpcDynamicField.GrpcDynamicFieldClient>();

    public DynamicFieldTests(HostFixture host) => _host = host;

    private Task<int> SalesOrderDocumentId() => _host.DocumentId("SALESORDER");

    /// <summary>
    /// This helper creates a category and returns it together with the sales order document id. A
    /// documentId of -1, the default, means the sales order document, while any value of 0 or above
    /// is sent as given. The returned DocId is always the sales order id, even when another
    /// document was used.
    /// </summary>
    private async Task<(int DocId, string CategoryId)> Category(string name, bool enabled = true, int documentId = -1)
    {
        var docId = await SalesOrderDocumentId();
        var category = await _host.Grpc<GrpcDynamicFieldCategory.GrpcDynamicFieldCategoryClient>().AddAsync(
            new CreateDynamicFieldCategoryRequest { CategoryName = name, IsEnabled = enabled, DocumentId = documentId < 0 ? docId : documentId });
        // Asserting here stops the test before any field call, so a later refusal cannot come from
        // a missing category.
        Assert.Equal(200, category.Status);
        return (docId, category.Data.Id);
    }

    [Fact]
    public async Task Field_with_options_is_added_updated_read_listed_and_deleted_over_grpc()
    {
        var (docId, categoryId) = await Category("G-Cat");
        // The field names its document only by DocCode, and the reply shows the numeric id the
        // service resolved.
        var added = await Client.AddAsync(new CreateDynamicFieldRequest
        {
            DocCode = "SALESORDER", DynamicFieldCategoryId = categoryId, FieldLabel = "G-Colour", Datatype = "DropdownList", IsEnabled = true,
            Options = { new EditDynamicFieldOptionsRequest { OptionKey = "r", OptionValue = "Red" }, new EditDynamicFieldOptionsRequest { OptionKey = "g", OptionValue = "Green" } }
        });
        Assert.Equal(200, added.Status);
        // In a brand-new category, a field sent without SortNo is expected to get 1.
        Assert.Equal((docId, 1), (added.Data.DocumentId, added.Data.SortNo));
        var id = added.Data.Id;
        // The server-side id of the Red option is read back so the update can delete it by id.
        var red = (await Client.GetByIdAsync(new CommonActionByIdReqDto { Id = id })).Data.Options.Single(o => o.OptionKey == "r");

        // only the label and the options change; datatype and the rest stay
        var updated = await Client.UpdateAsync(new UpdateDynamicFieldRequest
        {
            Id = id, FieldLabel = "G-Color",
            Options = { new EditDynamicFieldOptionsRequest { OptionKey = "b", OptionValue = "Blue" } },
            DeletedOptions = { new DeleteDynamicFieldOptionRequest { Id = red.Id } }
        });
        Assert.Equal(200, updated.Status);
        Assert.Equal(("G-Color", "DropdownList", true), (updated.Data.FieldLabel, updated.Data.Datatype, updated.Data.IsEnabled));

        var byId = await Client.GetByIdAsync(new CommonActionByIdReqDto { Id = id });
        // Red is removed, Blue is added and Green is left alone, which leaves keys b and g.
        // Sorting keeps the check independent of stored order.
        Assert.Equal(new[] { "b", "g" }, byId.Data.Options.Select(o => o.OptionKey).OrderBy(k => k));
        Assert.Equal("G-Color", (await Client.LookupGetByIdAsync(new CommonActionByIdReqDto { Id = id })).Data.Text);
        Assert.Contains((await Client.GetAllAsync(new CommonGetAllReqDto())).Data.Items, f => f.Id == id);
        // The search "g-col" finds the label "G-Color" despite the case difference, and "color"
        // below finds it by substring.
        Assert.Contains((await Client.LookupGetAllAsync(new CommonGetAllReqDto { Search = "g-col" })).Data.Items, f => f.Id == id);
        var page = await Client.GetPageAsync(new CommonGetPageReqDto { PageIndex = 1, PageSize = 10 });
        Assert.Contains(page.Data.Items, f => f.Id == id);
        Assert.Contains((await Client.LookupGetPageAsync(new CommonGetPageReqDto { Search = "color" })).Data.Items, f => f.Id == id);
        Assert.Equal(id, Assert.Single((await Client.GetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { id } })).Data.Items).Id);
        Assert.Equal(id, Assert.Single((await Client.LookupGetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { id } })).Data.Items).Id);

        Assert.Equal(200, (await Client.DeleteAsync(new CommonActionByIdReqDto { Id = id })).Status);
        Assert.Equal(400, (await Client.GetByIdAsync(new CommonActionByIdReqDto { Id = id })).Status);
    }

    /// <summary>
    /// Each call makes a fresh category named after the label, so every field gets a category of
    /// its own. Every option value is its key in upper case, so key "r" gets value "R".
    /// </summary>
    private async Task<DynamicFieldResponse> AddWithOptions(string label, params string[] keys)
    {
        var (_, categoryId) = await Category(label + "-Cat");
        var request = new CreateDynamicFieldRequest { DocCode = "SALESORDER", DynamicFieldCategoryId = categoryId, FieldLabel = label, Datatype = "DropdownList", IsEnabled = true };
        request.Options.AddRange(keys.Select(k => new EditDynamicFieldOptionsRequest { OptionKey = k, OptionValue = k.ToUpper() }));
        // Status is not checked here, and callers assert on the returned data instead.
        return (await Client.AddAsync(request)).Data;
    }

    [Fact]
    public async Task Add_answers_each_option_once_over_grpc() =>
        Assert.Equal(new[] { "g", "r" }, (await AddWithOptions("A-Colour", "r", "g")).Options.Select(o => o.OptionKey).Order());

    [Fact]
    public async Task An_option_sent_with_only_a_new_value_keeps_its_key_over_grpc()
    {
        var added = await AddWithOptions("K-Colour", "g");
        // Only the option id and a new value are sent, with no OptionKey, yet the stored key stays
        // "g".
        var update = new UpdateDynamicFieldRequest { Id = added.Id, Options = { new EditDynamicFieldOptionsRequest { Id = added.Options[0].Id, OptionValue = "Lime" } } };
        Assert.Equal(200, (await Client.UpdateAsync(update)).Status);
        var option = (await Client.GetByIdAsync(new CommonActionByIdReqDto { Id = added.Id })).Data.Options.Single();
        Assert.Equal(("g", "Lime"), (option.OptionKey, option.OptionValue));
    }

    [Fact]
    public async Task A_field_turned_into_a_manual_list_is_refused_without_options_over_grpc()
    {
        var (_, categoryId) = await Category("L-Cat");
        // This local helper asserts a 400 whose joined errors say options are required.
        async Task Refused(UpdateDynamicFieldRequest request)
        {
            var res = await Client.UpdateAsync(request);
            Assert.Equal(400, res.Status);
            Assert.Contains("Options is required", string.Join(" ", res.Errors.Values));
        }
        var text = await Client.AddAsync(new CreateDynamicFieldRequest { DocCode = "SALESORDER", DynamicFieldCategoryId = categoryId, FieldLabel = "L-Text", Datatype = "Text", IsEnabled = true });
        // Turning a Text field into CheckboxList with no options sent is refused.
        await Refused(new UpdateDynamicFieldRequest { Id = text.Data.Id, Datatype = "CheckboxList" });
        // This list field sends no Options of its own because OptionsFromLookup and a LookupSource
        // supply them, and its status is not asserted.
        var lookup = await Client.AddAsync(new CreateDynamicFieldRequest
        {
            DocCode = "SALESORDER", DynamicFieldCategoryId = categoryId, FieldLabel = "L-Lookup", Datatype = "RadioButtonList", IsEnabled = true, OptionsFromLookup = true, LookupSource = "SALESORDER"
        });
        // Switching OptionsFromLookup off leaves the list field without manual options, which is
        // refused the same way.
        await Refused(new UpdateDynamicFieldRequest { Id = lookup.Data.Id, OptionsFromLookup = false });
    }

    [Fact]
    public async Task Field_is_added_updated_listed_and_deleted_over_http()
    {
        var (docId, categoryId) = await Category("H-Cat");
        // Over HTTP the field is created from docCode alone, and the reply carries the numeric
        // documentId resolved from it.
        var added = await _host.Post<JsonElement>("AddDynamicField", new { docCode = "SALESORDER", dynamicFieldCategoryId = categoryId, fieldLabel = "H-Size", datatype = "Integer" });
        var id = added.GetProperty("id").GetString();
        Assert.Equal(docId, added.GetProperty("documentId").GetInt32());

        // Only isRequired and fieldHint are sent, and the label and datatype are read back
        // unchanged.
        var updated = await _host.Post<JsonElement>("UpdateDynamicField", new { id, isRequired = true, fieldHint = "cm" });
        Assert.Equal(("H-Size", "Integer", true), (updated.GetProperty("fieldLabel").GetString(), updated.GetProperty("datatype").GetString(), updated.GetProperty("isRequired").GetBoolean()));

        // The HTTP list takes a nested grpcReq whose filters map the DocCode key to an object
        // holding the value.
        var all = await _host.Post<JsonElement>("GetAllDynamicFields", new { grpcReq = new { filters = new { DocCode = new { value = "SALESORDER" } } } }, HttpMethod.Get);
        Assert.Contains(all.GetProperty("items").EnumerateArray(), f => f.GetProperty("id").GetString() == id);
        var page = await _host.Post<JsonElement>("GetPageDynamicFields", new { ids = new[] { id } }, HttpMethod.Get);
        // The page filtered to this one id holds only this field, with the hint set by the update.
        Assert.Equal("cm", Assert.Single(page.GetProperty("items").EnumerateArray()).GetProperty("fieldHint").GetString());

        await _host.Post<JsonElement>("DeleteDynamicField", new { id }, HttpMethod.Delete);
        var after = await _host.Post<JsonElement>("GetPageDynamicFields", new { ids = new[] { id } }, HttpMethod.Get);
        // After the delete, the same id filter yields an empty page.
        Assert.Equal(0, after.GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task Lists_are_ordered_by_category_then_field_sort_number()
    {
        // Second is created before first so that creation order differs from the expected order.
        // The sort numbers 90 and 91 then place first ahead of second.
        var (_, second) = await Category("O-Second");
        var (_, first) = await Category("O-First");
        await _host.Grpc<GrpcDynamicFieldCategory.GrpcDynamicFieldCategoryClient>().UpdateAsync(new UpdateDynamicFieldCategoryRequest { Id = first, SortNo = 90 });
        await _host.Grpc<GrpcDynamicFieldCategory.GrpcDynamicFieldCategoryClient>().UpdateAsync(new UpdateDynamicFieldCategoryRequest { Id = second, SortNo = 91 });
        // Fields are also added out of order: in first, O-b takes sort number 2 before O-a takes
        // 1.
        foreach (var (cat, label, sortNo) in new[] { (second, "O-c", 1), (first, "O-b", 2), (first, "O-a", 1) })
            Assert.Equal(200, (await Client.AddAsync(new CreateDynamicFieldRequest { DocCode = "SALESORDER", DynamicFieldCategoryId = cat, FieldLabel = label, SortNo = sortNo, Datatype = "Text", IsEnabled = true })).Status);

        var all = await Client.LookupGetAllAsync(new CommonGetAllReqDto { Search = "O-" });
        // The expected order follows the category sort number and then the field sort number,
        // giving O-a (90, 1), O-b (90, 2) and O-c (91, 1). The "O-" search relies on no other test
        // using that prefix.
        Assert.Equal(new[] { "O-a", "O-b", "O-c" }, all.Data.Items.Select(i => i.Text));
    }

    [Fact]
    public async Task Field_rules_reject_what_the_service_states()
    {
        // The enabled category holds the valid fields, and the disabled one is used only for the
        // inactive-category refusal.
        var (docId, categoryId) = await Category("R-Cat");
        var (_, disabled) = await Category("R-Off", enabled: false);
        // This helper builds a valid Text field in the enabled category under the numeric document
        // id. The optional action changes one property to provoke a single refusal.
        CreateDynamicFieldRequest Field(string label, Action<CreateDynamicFieldRequest> change = null)
        {
            var r = new CreateDynamicFieldRequest { DocumentId = docId, DynamicFieldCategoryId = categoryId, FieldLabel = label, Datatype = "Text", IsEnabled = true };
            change?.Invoke(r);
            return r;
        }
        // Sort numbers 5 and 6 are taken here so that later requests can collide with them.
        var first = await Client.AddAsync(Field("R-One", r => r.SortNo = 5));
        Assert.Equal(200, first.Status);
        var second = await Client.AddAsync(Field("R-Two", r => r.SortNo = 6));
        Assert.Equal(200, second.Status);

        async Task Rejected(CreateDynamicFieldRequest request, string message)
        {
            var res = await Client.AddAsync(request);
            Assert.Equal(400, res.Status);
            Assert.Contains(message, string.Join(" ", res.Errors.Values));
        }
        // A second R-One in the same category is refused as a repeated field.
        await Rejected(Field("R-One"), "Repeated Field");
        await Rejected(Field("R-Three", r => r.SortNo = 5), "SortNo is Exists");
        await Rejected(Field("R-Three", r => r.DynamicFieldCategoryId = disabled), "Category is not active");
        // Setting DocumentId to 0 leaves DocCode to name the document, and an unknown code is
        // refused.
        await Rejected(Field("R-Three", r => { r.DocumentId = 0; r.DocCode = "NOPE"; }), "Undefined DocCode");
        await Rejected(Field("R-Three", r => r.Datatype = "CheckboxList"), "Options is required");
        // A lookup-fed list must name a LookupSource. The next case shows that a lookup source on
        // the Text datatype is refused because the datatype is not a list.
        await Rejected(Field("R-Three", r => { r.Datatype = "RadioButtonList"; r.OptionsFromLookup = true; }), "LookupSource must not be empty");
        await Rejected(Field("R-Three", r => { r.OptionsFromLookup = true; r.LookupSource = "SALESORDER"; }), "datatype must be a list");
        // A 51-character label is refused for its length.
        await Rejected(Field(new string('x', 51)), "exceeds maximum length");

        async Task RejectedUpdate(UpdateDynamicFieldRequest request, string message)
        {
            var res = await Client.UpdateAsync(request);
            Assert.Equal(400, res.Status);
            Assert.Contains(message, string.Join(" ", res.Errors.Values));
        }
        // Updates report clashes as "unavailable", while adds use "Repeated Field" and "SortNo is
        // Exists".
        await RejectedUpdate(new UpdateDynamicFieldRequest { Id = second.Data.Id, FieldLabel = "R-One" }, "FieldLabel is unavailable");
        await RejectedUpdate(new UpdateDynamicFieldRequest { Id = second.Data.Id, SortNo = 5 }, "SortNo is unavailable");
        // moving to a category where its sort number is taken
        var (_, other) = await Category("R-Other");
        Assert.Equal(200, (await Client.AddAsync(Field("R-Four", r => { r.DynamicFieldCategoryId = other; r.SortNo = 6; }))).Status);
        // R-Two keeps sort number 6, and moving it into R-Other, where R-Four already holds 6, is
        // refused even though no SortNo is sent.
        await RejectedUpdate(new UpdateDynamicFieldRequest { Id = second.Data.Id, DynamicFieldCategoryId = other }, "SortNo is unavailable");

        // Storing a value for R-One under a new record id puts the field in use.
        var value = await Client.SetDynamicFieldValueAsync(new SetDynamicFieldValueRequest
        {
            DocumentId = docId, RecordId = Guid.NewGuid().ToString(), Fields = { new EditDynamicFieldValueRequest { DynamicFieldId = first.Data.Id, TheValue = "v" } }
        });
        Assert.Equal(200, value.Status);
        // A field with stored values cannot change its datatype, and for the same reason the
        // delete below is refused.
        await RejectedUpdate(new UpdateDynamicFieldRequest { Id = first.Data.Id, Datatype = "Integer" }, "it has values");
        var delete = await Client.DeleteAsync(new CommonActionByIdReqDto { Id = first.Data.Id });
        Assert.Contains("related Dynamic Field Values", string.Join(" ", delete.Errors.Values));
    }

    [Fact]
    public async Task Host_service_stages_categories_and_fields_that_its_caller_saves()
    {
        var docId = await SalesOrderDocumentId();
        // Each scope supplies the services and the context. The context is saved after each
        // staging call, since the services leave saving to the caller.
        var fieldId = await _host.InScope(async sp =>
        {
            var category = await sp.GetRequiredService<ISharedLibDynamicFieldCategoryService>()
                .AddDynamicFieldCategory(new AddDynamicFieldCategory("S-Cat", true, 0, docId), default);
            await sp.GetRequiredService<HostDbContext>().SaveChangesAsync();
            // The field is built with the shared-library request type, not the protobuf one, and
            // starts with the single option "a".
            var field = await sp.GetRequiredService<ISharedLibDynamicFieldService>().AddDynamicField(new SharedLibAddDynamicField
            {
                DocumentId = docId, DynamicFieldCategoryId = category.Id, FieldLabel = "S-Kind", Datatype = "RadioButtonList",
                Options = [new EditDynamicFieldOptions { OptionKey = "a", OptionValue = "A" }]
            }, default);
            await sp.GetRequiredService<HostDbContext>().SaveChangesAsync();
            return field.Id;
        });

        await _host.InScope(async sp =>
        {
            var service = sp.GetRequiredService<ISharedLibDynamicFieldService>();
            // The update sends only option "b", yet the read below finds both a and b. Options
            // sent with an update are therefore added next to the existing ones rather than
            // replacing them.
            await service.UpdateDynamicField(new SharedLibUpdateDynamicField { Id = fieldId, Options = [new EditDynamicFieldOptions { OptionKey = "b", OptionValue = "B" }] }, default);
            return await sp.GetRequiredService<HostDbContext>().SaveChangesAsync();
        });

        var read = await _host.InScope(sp => sp.GetRequiredService<ISharedLibDynamicFieldService>().GetByIdDynamicField(fieldId));
        // The label and document survive an update that carried neither of them.
        Assert.Equal(("S-Kind", docId), (read.FieldLabel, read.DocumentId));
        Assert.Equal(new[] { "a", "b" }, read.Options.Select(o => o.OptionKey).OrderBy(k => k));

        // not saved by the caller: nothing is stored
        await _host.InScope(sp => sp.GetRequiredService<ISharedLibDynamicFieldService>().DeleteDynamicField(fieldId, default));
        // The check runs in a new scope with its own context, so it sees only saved data and still
        // finds the row.
        Assert.True(await _host.InScope(sp => sp.GetRequiredService<HostDbContext>().Set<DynamicFields>().AnyAsync(f => f.Id == fieldId)));
    }
}
