/*
 * Checks the gRPC logging interceptor through a host whose log lines are all captured. Successful
 * calls log their request and response as JSON, and calls that answer with an error status log a
 * warning. A host's own health service, mapped here by a startup filter, keeps its normal replies
 * and status codes. Each line keeps its category and level, so InterceptorLines can pick out the
 * interceptor's lines for one method.
 */
using System.Collections.Concurrent;
using App.Grpc.Protobuf.Common.v1.DTO;
using App.Grpc.Protobuf.CustomSharedLib.v1;
using Grpc.Core;
using Grpc.Health.V1;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.Tests;

public class InterceptorTests : IClassFixture<InterceptorTests.LoggingHost>
{
    /// <summary>The example host with its log lines kept.</summary>
    public class LoggingHost : HostFixture
    {
        /// <summary>
        /// Shared by every logger the host creates and kept for the fixture's life, so each test
        /// filters by method or request text.
        /// </summary>
        public ConcurrentQueue<string> Lines { get; } = new();

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            builder.ConfigureLogging(l => l.AddProvider(new Provider(Lines)));
            // A host's own gRPC health service, whose replies are not ApiResponse-shaped.
            builder.ConfigureServices(s => s.AddGrpcHealthChecks().AddCheck("up", () => HealthCheckResult.Healthy()).Services.AddTransient<IStartupFilter, MapHealth>());
        }

        private sealed class MapHealth : IStartupFilter
        {
            /// <summary>
            /// Adds routing and the health endpoint ahead of the rest of the pipeline; calling next
            /// afterwards keeps the host's own configuration.
            /// </summary>
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                app.UseRouting();
                app.UseEndpoints(e => e.MapGrpcHealthChecksService());
                next(app);
            };
        }

        public IEnumerable<string> InterceptorLines(string method) =>
            Lines.Where(l => l.StartsWith("CustomSharedLib.Interceptors.CustomLoggingInterceptor") && l.Contains(method));
    }

    /// <summary>
    /// One type serves as both provider and logger: CreateLogger returns a fresh instance bound to
    /// the category, writing into the shared queue.
    /// </summary>
    private sealed class Provider(ConcurrentQueue<string> lines) : ILoggerProvider, ILogger
    {
        private string _category;
        public ILogger CreateLogger(string categoryName) => new Provider(lines) { _category = categoryName };
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        /// <summary>
        /// Lines read "&lt;category&gt; &lt;level&gt;: &lt;message&gt;". InterceptorLines' prefix
        /// match and the Warning check rely on this shape.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) =>
            lines.Enqueue($"{_category} {logLevel}: {formatter(state, exception)}");
        public void Dispose() { }
    }

    private readonly LoggingHost _host;

    public InterceptorTests(LoggingHost host) => _host = host;

    [Fact]
    public async Task Successful_call_stays_successful_and_its_log_line_carries_request_and_response()
    {
        // Assert.Single expects exactly one interceptor line for this method, so no other test in
        // the class may call it.
        var res = await _host.Grpc<GrpcSharedDatatype.GrpcSharedDatatypeClient>().GetAllByIdsAsync(new CommonActionByIdsReqDto { Ids = { "2" } });
        Assert.Equal(200, res.Status);
        var line = Assert.Single(_host.InterceptorLines("GrpcSharedDatatype/GetAllByIds"));
        Assert.Contains("\"ids\": [ \"2\" ]", line);
        Assert.Contains("\"datatype\": \"Integer\"", line);
    }

    [Fact]
    public async Task Call_answering_an_error_status_is_logged_as_a_warning_with_its_request()
    {
        var res = await _host.Grpc<GrpcDynamicFieldCategory.GrpcDynamicFieldCategoryClient>().GetByIdAsync(new CommonActionByIdReqDto { Id = "not-a-guid" });
        Assert.Equal(400, res.Status);
        // The invalid id appears in the logged request, and that same line carries the Warning
        // level and the validation message.
        Assert.Contains(_host.InterceptorLines("not-a-guid"), l => l.Contains("Warning") && l.Contains("Id is invalid format"));
    }

    [Fact]
    public async Task Other_host_services_keep_their_replies_and_status_codes()
    {
        var health = _host.Grpc<Health.HealthClient>();
        Assert.Equal(HealthCheckResponse.Types.ServingStatus.Serving, (await health.CheckAsync(new HealthCheckRequest())).Status);
        // An unknown service must still surface as an RpcException with NotFound, not be rewritten
        // into a reply.
        var ex = await Assert.ThrowsAsync<RpcException>(() => health.CheckAsync(new HealthCheckRequest { Service = "unknown" }).ResponseAsync);
        Assert.Equal(StatusCode.NotFound, ex.StatusCode);
    }
}
