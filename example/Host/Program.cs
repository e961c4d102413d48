using Microsoft.EntityFrameworkCore;
// The example host: what an ERP service does to load the library, and no more.
using BuildingBlocks.EFCore;
using BuildingBlocks.EventBus;
using BuildingBlocks.Web;
using CustomSharedLib;
using CustomSharedLib.Configurations;
using BuildingBlocks.LordezoTenants;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.Extensions;
using CustomSharedLib.Infrastructure.ConnectionPooling;
using FluentValidation;
using Host;
using Mapster;
using MapsterMapper;

var builder = WebApplication.CreateBuilder(args);
var library = typeof(CustomSharedLibRoot).Assembly;

// One scoped context, reached under every type the library asks for.
builder.Services.AddOptimizedDbContext<HostDbContext>(false, builder.Configuration);
builder.Services.AddScoped<CustomSharedDbContext>(sp => sp.GetRequiredService<HostDbContext>());
builder.Services.AddScoped<DbContext>(sp => sp.GetRequiredService<HostDbContext>());

builder.Services.AddMediatR(cfg => cfg.RegisterServicesFromAssemblies(library, typeof(Program).Assembly));
builder.Services.AddValidatorsFromAssembly(library);
TypeAdapterConfig.GlobalSettings.Scan(library, typeof(Program).Assembly);
builder.Services.AddSingleton(TypeAdapterConfig.GlobalSettings);
builder.Services.AddScoped<IMapper, ServiceMapper>();
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<ICurrentTenantAndUserProvider, CurrentTenantAndUserProvider>();
builder.Services.AddInProcessEventBus();
// The library reads protobuf requests (get-only Filters/Orders maps) from JSON bodies: fill them in place.
builder.Services.AddControllers().AddApplicationPart(library)
    .AddJsonOptions(o => o.JsonSerializerOptions.PreferredObjectCreationHandling = System.Text.Json.Serialization.JsonObjectCreationHandling.Populate);

builder.Services.AddCustomSharedLib("x");
builder.Services.AddSampleOrderCommands();

// Performance monitoring, when the settings turn it on; the tenants come from the "Tenants" list.
if (builder.Configuration.GetValue<bool>("PerformanceMonitoring:Enabled"))
{
    builder.Services.AddPerformanceOptimizations(builder.Configuration);
    builder.Services.AddScoped<ILordezoTenantsService, ConfiguredTenantsService>();
}

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    var context = scope.ServiceProvider.GetRequiredService<HostDbContext>();
    context.Database.EnsureCreated();
    if (!context.Set<Documents>().Any())
    {
        context.Set<Documents>().Add(new Documents(typeof(SalesOrder), hasApproved: true, AllowDynamicFields: true));
        context.SaveChanges();
    }
}

app.UseCustomExceptionHandler();
app.UseCustomSharedLib();
app.MapGrpcService<SampleOrderService>();
app.MapControllers();

app.Run();

public partial class Program { }
