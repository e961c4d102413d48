/*
 * Starts the example host in-process with its connection string pointed at a new, uniquely named
 * PostgreSQL database. Tests reach the host through gRPC clients on one lazily built in-memory
 * channel, JSON requests to its REST routes, and DI scopes for querying its DbContext. Disposal
 * drops the database once the host has shut down.
 */
using System.Net.Http.Json;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace CustomSharedLib.Tests;

/// <summary>
/// The example host started in-process on a database of its own, dropped at the end.
/// </summary>
public class HostFixture : WebApplicationFactory<Program>
{
    private const string PgServer = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";
    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so the name is a valid unquoted
    /// identifier and differs for each fixture.
    /// </summary>
    private readonly string _database = "cslib_test_" + Guid.NewGuid().ToString("N");
    private GrpcChannel _channel;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:DefaultConnection", $"{PgServer};Database={_database}");
    }

    /// <summary>
    /// Built on first use and reused; the server's handler sends calls to the in-memory host
    /// instead of the network.
    /// </summary>
    public GrpcChannel Channel => _channel ??= GrpcChannel.ForAddress(Server.BaseAddress, new GrpcChannelOptions { HttpHandler = Server.CreateHandler() });


    /// <summary>
    /// T needs a constructor that takes a channel, as generated gRPC clients have; otherwise
    /// Activator throws.
    /// </summary>
    public T Grpc<T>() => (T)Activator.CreateInstance(typeof(T), Channel);

    public async Task<T> Post<T>(string name, object body, HttpMethod method = null)
    {
        // For example, name "orders" with no method given posts to /api/t1/x/orders/v1.
        var request = new HttpRequestMessage(method ?? HttpMethod.Post, $"/api/t1/x/{name}/v1") { Content = JsonContent.Create(body) };
        var response = await CreateClient().SendAsync(request);
        Assert.True(response.IsSuccessStatusCode, $"{name}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>Runs the action in a request scope of the host, the way a host's own service gets the library's services.</summary>
    public async Task<T> InScope<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    /// <summary>The id of the Documents row of a doc code.</summary>
    public Task<int> DocumentId(string docCode) => InScope(sp => sp.GetRequiredService<Host.HostDbContext>()
        .Set<CustomSharedLib.DocumentDictionaryInfo.Models.Documents>().Where(d => d.DocCode == docCode).Select(d => d.Id).FirstAsync());

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing) return;
        // Closes pooled connections to the test database; WITH (FORCE) ends any remaining sessions
        // that would block the drop.
        NpgsqlConnection.ClearAllPools();
        using var connection = new NpgsqlConnection($"{PgServer};Database=postgres");
        connection.Open();
        using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS {_database} WITH (FORCE)", connection);
        command.ExecuteNonQuery();
    }
}
