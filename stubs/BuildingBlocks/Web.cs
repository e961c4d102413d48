// Stand-in for the maker's private framework BuildingBlocks.Web: controller base, tenant and user, options helpers.
using BuildingBlocks.Exceptions;
using FluentValidation.Results;
using Microsoft.AspNetCore.Builder;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.Web
{
    public abstract class ServiceControllerBase : ControllerBase
    {
        protected readonly ILogger _logger;
        private IMediator _mediator;

        protected ServiceControllerBase(ILogger logger)
        {
            _logger = logger;
        }

        protected IMediator Mediator => _mediator ??= HttpContext.RequestServices.GetRequiredService<IMediator>();
    }

    public static class ValidationResultExtensions
    {
        public static void AddToModelState(this ValidationResult result, ModelStateDictionary modelState)
        {
            foreach (var error in result.Errors)
                modelState.AddModelError(error.PropertyName, error.ErrorMessage);
        }

        public static void AddToModelState(this ModelStateDictionary modelState, ValidationResult result) => result.AddToModelState(modelState);
    }

    public interface ICurrentTenantAndUserProvider
    {
        IHttpContextAccessor GetHttpContextAccessor();
        string GetTenant();
        string GetUserId();
    }

    /// <summary>Tenant from the {__tenant__} route value or the "TenantId" header; user from the "UserId" header or the signed-in name.</summary>
    public class CurrentTenantAndUserProvider : ICurrentTenantAndUserProvider
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public CurrentTenantAndUserProvider(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public IHttpContextAccessor GetHttpContextAccessor() => _httpContextAccessor;

        public string GetTenant()
        {
            var context = _httpContextAccessor?.HttpContext;
            if (context == null) return null;
            return context.GetRouteValue("__tenant__")?.ToString() ?? HeaderOrNull(context, "TenantId");
        }

        public string GetUserId()
        {
            var context = _httpContextAccessor?.HttpContext;
            if (context == null) return null;
            return HeaderOrNull(context, "UserId") ?? context.User?.Identity?.Name;
        }

        private static string HeaderOrNull(HttpContext context, string name)
        {
            var value = context.Request.Headers[name].ToString();
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }

    public static class ExceptionHandlingExtensions
    {
        /// <summary>Answers an endpoint's exception as problem details with the status that GetExceptionDetails gives it.</summary>
        public static IApplicationBuilder UseCustomExceptionHandler(this IApplicationBuilder app) =>
            app.UseExceptionHandler(handler => handler.Run(async context =>
            {
                var exception = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()?.Error;
                var details = exception.GetExceptionDetails();
                context.Response.StatusCode = details.StatusCode;
                await context.Response.WriteAsJsonAsync(new { status = details.StatusCode, title = details.Title, detail = details.Detail, errors = details.Errors });
            }));
    }

    public class AppOptions
    {
        public string Name { get; set; }
        public string ServicePlatform { get; set; }
    }

    public static class OptionsExtensions
    {
        public static T GetOptions<T>(this IServiceCollection services, string sectionName) where T : new()
        {
            using var provider = services.BuildServiceProvider();
            var configuration = provider.GetService<IConfiguration>();
            return configuration == null ? default : configuration.GetSection(sectionName).Get<T>();
        }

        public static IServiceCollection AddValidateOptions<T>(this IServiceCollection services) where T : class, new()
        {
            services.AddOptions<T>().BindConfiguration(typeof(T).Name).ValidateDataAnnotations();
            services.AddSingleton(sp => sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<T>>().Value);
            return services;
        }
    }
}

namespace BuildingBlocks.ServiceContracts.ModuleContract
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ModuleApiControllerAttribute : Attribute
    {
        public ModuleApiControllerAttribute(string moduleName)
        {
            ModuleName = moduleName;
        }

        public string ModuleName { get; }
    }
}
