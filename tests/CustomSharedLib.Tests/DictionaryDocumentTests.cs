/*
 * Checks the dictionary-document listing. Over gRPC only SALESORDER comes back, joined with its
 * stored Documents row, and the lookup form maps that row's numeric Id to an id string with
 * DocCode as text. Over HTTP with isForLookup false, every doc-code entity type is listed, keyed
 * here by docCode.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;

namespace CustomSharedLib.Tests;

public class DictionaryDocumentTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    private GrpcDictionaryDocument.GrpcDictionaryDocumentClient Grpc => _host.Grpc<GrpcDictionaryDocument.GrpcDictionaryDocumentClient>();

    public DictionaryDocumentTests(HostFixture host) => _host = host;

    [Fact]
    public async Task Lookup_entity_types_come_joined_with_their_documents_row_over_grpc()
    {
        var all = await Grpc.GetAllAsync(new CommonGetAllReqDto());
        Assert.Equal(200, all.Status);
        var order = Assert.Single(all.Data.Items);
        Assert.Equal(("SALESORDER", "SalesOrder"), (order.DocCode, order.DocName));
        // A positive Id shows the entity type was matched to a stored Documents row.
        Assert.True(order.Id > 0);
        Assert.True(order.HasApprovalMatrix && order.AllowDynamicFields && order.AllowAttachments && order.AllowComments && order.IsEnabled);

        var lookup = await Grpc.LookupGetAllAsync(new CommonGetAllReqDto());
        Assert.Equal(200, lookup.Status);
        var item = Assert.Single(lookup.Data.Items);
        // The lookup id is the numeric Id as a string, so it must match the full item's Id.
        Assert.Equal((order.Id.ToString(), "SALESORDER"), (item.Id, item.Text));
    }

    [Fact]
    public async Task Every_doc_code_entity_type_comes_over_http_when_not_for_lookup()
    {
        var http = await _host.Post<JsonElement>("GetAllModuleDictionaryDocuments", new { isForLookup = false }, HttpMethod.Get);
        var items = http.EnumerateArray().ToDictionary(i => i.GetProperty("docCode").GetString());
        Assert.True(items["SALESORDER"].GetProperty("id").GetInt32() > 0);
        // Entries other than SALESORDER are still listed, DPH here with id 0.
        Assert.Equal(0, items["DPH"].GetProperty("id").GetInt32());
        Assert.Equal("contains all comments of all documents", items["DocumentsComments"].GetProperty("description").GetString());
    }
}
