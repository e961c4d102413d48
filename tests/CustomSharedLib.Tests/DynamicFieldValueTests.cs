/*
 * Checks how values for a record's dynamic fields are stored, validated, read back and cleared,
 * and lists the document and datatype catalogues that fields draw on. Two helpers do most of the
 * setup: one creates a category and a field of a given datatype under a document code, and the
 * other sends a single value for one field of a record. Values for a record build up across calls
 * to the set endpoint. A read by document code returns every field of the document with that
 * record's value, or an empty one. Documents are also seeded straight into the host context to
 * cover linked documents and documents that allow no dynamic fields.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using Host;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CustomSharedLib.Tests;

/// <summary>Values of a record's dynamic fields, and the documents and data types the fields are defined with.</summary>
public class DynamicFieldValueTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    private GrpcDynamicField.GrpcDynamicFieldClient Client => _host.Grpc<GrpcDynamicField.GrpcDynamicFieldClient>();

    public DynamicFieldValueTests(HostFixture host) => _host = host;

    private Task<int> DocumentId(string docCode) => _host.DocumentId(docCode);

    /// <summary>A category of the document and one field of the given data type (options "a" and "b" for lists).</summary>
    private async Task<string> Field(string label, string datatype, bool required = false, string docCode = "SALESORDER")
    {
        var docId = await DocumentId(docCode);
        var category = await _host.Grpc<GrpcDynamicFieldCategory.GrpcDynamicFieldCategoryClient>().AddAsync(
            new CreateDynamicFieldCategoryRequest { CategoryName = "C-" + label, IsEnabled = true, DocumentId = docId });
        var request = new CreateDynamicFieldRequest { DocumentId = docId, DynamicFieldCategoryId = category.Data.Id, FieldLabel = label, Datatype = datatype, IsRequired = required, IsEnabled = true };
        // Any datatype name ending in List gets the two options, so RadioButtonList, CheckboxList
        // and DropdownList fields pass the options-required rule.
        if (datatype.EndsWith("List"))
            request.Options.Add(new[] { new EditDynamicFieldOptionsRequest { OptionKey = "a", OptionValue = "A" }, new EditDynamicFieldOptionsRequest { OptionKey = "b", OptionValue = "B" } });
        var field = await Client.AddAsync(request);
        Assert.Equal(200, field.Status);
        return field.Data.Id;
    }

    /// <summary>
    /// This helper sends one value for one field. A null recordId becomes a fresh Guid, so each
    /// call hits a new record unless the caller passes one. The document id is resolved from its
    /// code on every call.
    /// </summary>
    private async Task<DynamicFieldWithValueListResDtoMessage> Set(string fieldId, string value, string recordId = null, string docCode = "SALESORDER") =>
        await Client.SetDynamicFieldValueAsync(new SetDynamicFieldValueRequest
        {
            DocumentId = await DocumentId(docCode), RecordId = recordId ?? Guid.NewGuid().ToString(),
            Fields = { new EditDynamicFieldValueRequest { DynamicFieldId = fieldId, TheValue = value } }
        });

    [Fact]
    public async Task Values_are_set_read_with_their_fields_and_deleted_over_grpc()
    {
        var size = await Field("G-Size", "Integer");
        var kind = await Field("G-Kind", "DropdownList");
        var record = Guid.NewGuid().ToString();

        // Size and kind are set in separate calls on the same record, and then size is set again,
        // so the later 13 replaces 12 instead of adding a second value.
        var set = await Set(size, "12", record);
        Assert.Equal(200, set.Status);
        // The set reply lists items by field id, each with its current value.
        Assert.Equal("12", set.Data.Items.Single(i => i.Id == size).TheValue);
        Assert.Equal(200, (await Set(kind, "b", record)).Status);
        Assert.Equal(200, (await Set(size, "13", record)).Status);

        // The read by DocCode and record id returns every field of the document. Each item carries
        // the record id, and list fields also carry their options, two here.
        var read = await Client.GetDocumentDynamicFieldWithValuesAsync(new DocumentDynamicFieldWithValuesRequest { DocCode = "SALESORDER", RecordId = record });
        Assert.Equal(200, read.Status);
        Assert.Equal(("13", record), (read.Data.Items.Single(i => i.Id == size).TheValue, read.Data.Items.Single(i => i.Id == size).RecordId));
        var kindItem = read.Data.Items.Single(i => i.Id == kind);
        Assert.Equal(("b", 2), (kindItem.TheValue, kindItem.Options.Count));

        // The delete names the document by numeric id, while the reads use its code.
        var deleted = await Client.DeleteRecordDynamicFieldValuesAsync(new DocumentDynamicFieldWithValuesRequest { DocumentId = await DocumentId("SALESORDER"), RecordId = record });
        Assert.Equal(200, deleted.Status);
        var after = await Client.GetDocumentDynamicFieldWithValuesAsync(new DocumentDynamicFieldWithValuesRequest { DocCode = "SALESORDER", RecordId = record });
        // Fields stay listed after their values are cleared, and over gRPC each shows an empty
        // string.
        Assert.All(after.Data.Items, i => Assert.Equal("", i.TheValue));
    }

    [Fact]
    public async Task Values_are_set_read_and_deleted_over_http()
    {
        var docId = await DocumentId("SALESORDER");
        var mail = await Field("H-Mail", "Email");
        var record = Guid.NewGuid();

        // recordId is sent as a Guid that is serialised into the JSON, and the reply lists the
        // values now stored.
        var set = await _host.Post<JsonElement>("SetRecordDynamicFieldValues", new { documentId = docId, recordId = record, fields = new[] { new { dynamicFieldId = mail, theValue = "a@b.co" } } });
        Assert.Contains(set.GetProperty("items").EnumerateArray(), i => i.GetProperty("theValue").GetString() == "a@b.co");

        // documentId is sent as 0 together with docCode, and the document is still resolved from
        // the code.
        var read = await _host.Post<JsonElement>("GetDocumentDynamicFieldWithValues", new { documentId = 0, docCode = "SALESORDER", recordId = record }, HttpMethod.Get);
        Assert.Equal("a@b.co", read.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetString() == mail).GetProperty("theValue").GetString());

        // The delete endpoint answers with a bare boolean rather than an object.
        Assert.True(await _host.Post<bool>("DeleteRecordDynamicFieldValues", new { docCode = "SALESORDER", recordId = record }, HttpMethod.Delete));
        var after = await _host.Post<JsonElement>("GetDocumentDynamicFieldWithValues", new { docCode = "SALESORDER", recordId = record }, HttpMethod.Get);
        // Over HTTP a cleared value comes back as JSON null, unlike the empty string seen over
        // gRPC.
        Assert.Null(after.GetProperty("items").EnumerateArray().Single(i => i.GetProperty("id").GetString() == mail).GetProperty("theValue").GetString());
    }

    /// <summary>
    /// Each row gives a datatype, a value it must accept and a value it must refuse, and the
    /// refusal message must quote the refused value. A CheckboxList value is a semicolon-separated
    /// set of option keys, so "a;c" fails on c, which is not one of the a and b options the helper
    /// creates.
    /// </summary>
    [Theory]
    [InlineData("Integer", "12", "1.5")]
    [InlineData("Bool", "true", "yes")]
    [InlineData("Numeric", "1.5", "abc")]
    [InlineData("Date", "2024-02-01", "31-31-2024")]
    [InlineData("URL", "https://x.org/a", "not a url")]
    [InlineData("Email", "a@b.co", "a@b")]
    [InlineData("Currency", "$1,234.56", "1,23")]
    [InlineData("RadioButtonList", "a", "c")]
    [InlineData("CheckboxList", "a;b", "a;c")]
    public async Task Values_are_checked_against_the_data_type_and_options(string datatype, string valid, string invalid)
    {
        // The label combines T- with the datatype, so each row gets its own field and category.
        var field = await Field("T-" + datatype, datatype);
        Assert.Equal(200, (await Set(field, valid)).Status);
        var rejected = await Set(field, invalid);
        Assert.Equal(400, rejected.Status);
        Assert.Contains(invalid, string.Join(" ", rejected.Errors.Values));
    }

    [Fact]
    public async Task Required_disabled_and_unknown_fields_take_no_value()
    {
        var required = await Field("Q-Required", "Text", required: true);
        // An empty value for a required field is refused.
        Assert.Contains("is required", string.Join(" ", (await Set(required, "")).Errors.Values));
        // A random field id is refused as an invalid dynamic field.
        Assert.Contains("Invalid DynamicField", string.Join(" ", (await Set(Guid.NewGuid().ToString(), "x")).Errors.Values));
        // Disabling the field through a partial update, whose status is not checked, causes the
        // next value to be refused as not active.
        await Client.UpdateAsync(new UpdateDynamicFieldRequest { Id = required, IsEnabled = false });
        Assert.Contains("is not active", string.Join(" ", (await Set(required, "x")).Errors.Values));
        // The request carries no Fields at all, and document 999 is refused as an invalid
        // document.
        var noDocument = await Client.SetDynamicFieldValueAsync(new SetDynamicFieldValueRequest { DocumentId = 999, RecordId = Guid.NewGuid().ToString() });
        Assert.Contains("Invalid Document", string.Join(" ", noDocument.Errors.Values));
        // An unknown doc code makes the read fail with 400.
        Assert.Equal(400, (await Client.GetDocumentDynamicFieldWithValuesAsync(new DocumentDynamicFieldWithValuesRequest { DocCode = "NOPE" })).Status);
    }

    [Fact]
    public async Task A_document_with_doc_code_2_reads_the_fields_of_that_document_too()
    {
        // SALESRETURN is seeded directly into the context with dynamic fields allowed and
        // SALESORDER as its docCode2, reusing the SalesOrderLine type.
        await _host.InScope(sp =>
        {
            var context = sp.GetRequiredService<HostDbContext>();
            context.Set<Documents>().Add(new Documents(typeof(SalesOrderLine), DocCode: "SALESRETURN", AllowDynamicFields: true, docCode2: "SALESORDER"));
            return context.SaveChangesAsync();
        });
        var own = await Field("D-Own", "Text", docCode: "SALESRETURN");
        var main = await Field("D-Main", "Text");
        var record = Guid.NewGuid().ToString();
        // A value for a SALESORDER field is accepted when stored under the SALESRETURN document.
        Assert.Equal(200, (await Set(main, "m", record, "SALESRETURN")).Status);

        // The SALESRETURN read lists both its own field and the linked document's field, together
        // with that field's value.
        var read = await Client.GetDocumentDynamicFieldWithValuesAsync(new DocumentDynamicFieldWithValuesRequest { DocCode = "SALESRETURN", RecordId = record });
        Assert.Contains(read.Data.Items, i => i.Id == own);
        Assert.Equal("m", read.Data.Items.Single(i => i.Id == main).TheValue);
        // The link runs one way: SALESORDER does not list the SALESRETURN field.
        Assert.DoesNotContain((await Client.GetDocumentDynamicFieldWithValuesAsync(new DocumentDynamicFieldWithValuesRequest { DocCode = "SALESORDER" })).Data.Items, i => i.Id == own);
    }

    [Fact]
    public async Task Documents_allowing_dynamic_fields_and_data_types_are_listed_and_read_by_id()
    {
        var sales = await DocumentId("SALESORDER");
        var disabledId = await _host.InScope(async sp =>
        {
            var context = sp.GetRequiredService<HostDbContext>();
            // NOFIELDS is seeded with AllowDynamicFields false so the test can check that it stays
            // out of the lists.
            var noFields = context.Set<Documents>().Add(new Documents(typeof(SalesOrderLine), DocCode: "NOFIELDS", AllowDynamicFields: false)).Entity;
            await context.SaveChangesAsync();
            return noFields.Id;
        });
        var documents = _host.Grpc<GrpcDynamicFieldDocument.GrpcDynamicFieldDocumentClient>();
        var all = await documents.GetAllAsync(new CommonGetAllReqDto());
        Assert.Contains(all.Data.Items, d => d.Id == sales && d.DocCode == "SALESORDER");
        Assert.DoesNotContain(all.Data.Items, d => d.Id == disabledId);
        // Lookup items carry string ids while full items carry int ids, so only this side calls
        // ToString.
        Assert.Contains((await documents.LookupGetAllAsync(new CommonGetAllReqDto { Search = "SALESORD" })).Data.Items, d => d.Id == sales.ToString());
        Assert.Equal(sales, Assert.Single((await documents.GetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { sales.ToString() } })).Data.Items).Id);
        // The excluded document is not returned even when it is asked for by id.
        Assert.Empty((await documents.LookupGetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { disabledId.ToString() } })).Data.Items);
        var http = await _host.Post<JsonElement>("GetAllDocuments", new { }, HttpMethod.Get);
        // The HTTP list must return the same number of documents as the gRPC list.
        Assert.Equal(all.Data.Items.Count, http.GetProperty("items").GetArrayLength());

        var types = _host.Grpc<GrpcSharedDatatype.GrpcSharedDatatypeClient>();
        // The ids are requested as 2 and then 10, and the datatype names are expected back in that
        // same order.
        var byIds = await types.GetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { "2", "10" } });
        Assert.Equal(new[] { "Integer", "DropdownList" }, byIds.Data.Items.Select(t => t.Datatype));
        // Datatype lookups carry string ids, matching the ids that were requested.
        Assert.Equal(new[] { "2" }, (await types.LookupGetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { "2" } })).Data.Items.Select(t => t.Id));
        Assert.Contains((await types.LookupGetAllAsync(new CommonGetAllReqDto())).Data.Items, t => t.Text == "CheckboxList");
    }
}
