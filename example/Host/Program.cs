using Microsoft.EntityFrameworkCore;
// The example host: what an ERP service does to load the library, and no more.
using BuildingBlocks.EFCore;
using BuildingBlocks.EventBus;
using BuildingBlocks.Web;
using CustomSharedLib;
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentDictionaryInfo.Models;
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
builder.Services.AddControllers().AddApplicationPart(library);

builder.Services.AddCustomSharedLib("x");
builder.Services.AddSampleOrderCommands();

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
