/*
 * Checks how the host is wired: the endpoint table must hold fifteen distinct gRPC services
 * besides the host's own and at least forty library HTTP routes under the tenant route prefix. Two
 * tests then compare the gRPC and HTTP sides of the same feature, for data types and for an
 * approval matrix written on one side and read on the other.
 */
using System.Text.Json;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using Grpc.AspNetCore.Server;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace CustomSharedLib.Tests;

public class StartTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;

    public StartTests(HostFixture host) => _host = host;

    [Fact]
    public void Host_maps_the_fifteen_grpc_services_and_the_library_controllers()
    {
        var endpoints = _host.Services.GetRequiredService<EndpointDataSource>().Endpoints;
        // Each gRPC method is its own endpoint, so service names are taken from its metadata, the
        // host's own services starting with "host." are dropped, and duplicates are removed.
        var services = endpoints.Select(e => e.Metadata.GetMetadata<GrpcMethodMetadata>()?.Method.ServiceName)
            .Where(n => n != null && !n.StartsWith("host.")).Distinct().ToList();
        Assert.Equal(15, services.Count);
        var routes = endpoints.OfType<RouteEndpoint>().Count(e => e.RoutePattern.RawText?.StartsWith("api/{__tenant__}/x/") == true);
        Assert.True(routes >= 40, $"{routes} library routes");
    }

    [Fact]
    public async Task Data_types_are_listed_over_grpc_and_http()
    {
        var grpc = await _host.Grpc<GrpcSharedDatatype.GrpcSharedDatatypeClient>().GetAllAsync(new CommonGetAllReqDto());
        Assert.Equal(200, grpc.Status);
        Assert.NotEmpty(grpc.Data.Items);

        var http = await _host.Post<JsonElement>("GetAllDataTypes", new { }, HttpMethod.Get);
        // Both transports list the same number of data types.
        Assert.Equal(grpc.Data.Items.Count, http.GetProperty("items").GetArrayLength());
    }

    [Fact]
    public async Task Approval_matrix_added_over_grpc_is_read_by_id_over_http()
    {
        var added = await _host.Grpc<ApprovalMatrixDefinitionV1.ApprovalMatrixDefinitionV1Client>().AddAsync(new AddApprovalMatrixReqDto
        {
            ModelName = "SalesOrder", ApprovalDefinitionId = "def-1", Amount = 100, Subject = "s", Details = "d", Url = "http://x"
        });
        Assert.Equal(200, added.Status);

        var read = await _host.Post<JsonElement>("GetByIdApprovalMatrix", new { id = added.Data.Id });
        // ModelName "SalesOrder" is read back as DocCode "SALESORDER", and the amount comes back
        // unchanged.
        Assert.Equal("SALESORDER", read.GetProperty("docCode").GetString());
        Assert.Equal(100, read.GetProperty("amount").GetDouble());
    }
}
