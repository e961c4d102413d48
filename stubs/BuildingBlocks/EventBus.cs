// Stand-in for the maker's private framework's message bus (BuildingBlocks.EventBus) and its event dispatcher:
// domain events are mapped to integration events by every registered IEventMapper, kept in Published, and handed
// to the in-process IIntegrationEventHandler<T> consumers instead of going to other services; beside the save step, the
// request validation step of BuildingBlocks.Validation.
using System.Collections.Concurrent;
using System.Reflection;
using BuildingBlocks.Core;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using BuildingBlocks.Core.Model;
using BuildingBlocks.EFCore;
using BuildingBlocks.EventBus.Abstractions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BuildingBlocks.EventBus.Abstractions
{
    public interface IEventConsumeContext { }

    public interface IIntegrationEventHandler<in TEvent> where TEvent : IIntegrationEvent
    {
        Task Handle(TEvent @event, IEventConsumeContext context);
    }
}

namespace BuildingBlocks.EventBus.Attr
{
    [AttributeUsage(AttributeTargets.Class)]
    public class EventNameAttribute : Attribute
    {
        public EventNameAttribute(string name) => Name = name;
        public string Name { get; }
    }
}

namespace BuildingBlocks.EventBus
{
    /// <summary>The integration events published so far (what the bus would have carried to other services).</summary>
    public class InProcessBus
    {
        public ConcurrentQueue<IIntegrationEvent> Published { get; } = new();
    }

    public class EventDispatcher : IEventDispatcher
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly InProcessBus _bus;
        private readonly ILogger<EventDispatcher> _logger;

        public EventDispatcher(IServiceProvider serviceProvider, InProcessBus bus, ILogger<EventDispatcher> logger)
        {
            _serviceProvider = serviceProvider;
            _bus = bus;
            _logger = logger;
        }

        public async Task SendAsync<T>(T @event, Type type = null, CancellationToken cancellationToken = default) where T : IEvent
        {
            var integrationEvents = new List<IIntegrationEvent>();
            if (@event is IDomainEvent domainEvent)
            {
                var mappers = _serviceProvider.GetServices<IEventMapper>()
                    .Concat(_serviceProvider.GetKeyedServices<IEventMapper>(KeyedService.AnyKey)).Distinct();
                integrationEvents.AddRange(mappers.Select(m => m.MapToIntegrationEvent(domainEvent)).Where(e => e != null));
            }
            else if (@event is IIntegrationEvent integrationEvent)
            {
                integrationEvents.Add(integrationEvent);
            }

            foreach (var integrationEvent in integrationEvents)
            {
                _bus.Published.Enqueue(integrationEvent);
                _logger.LogInformation("Published {Event}", integrationEvent.GetType().Name);
                await DeliverAsync(integrationEvent);
            }
        }

        private async Task DeliverAsync(IIntegrationEvent integrationEvent)
        {
            var handlerTypes = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => t is { IsAbstract: false, IsInterface: false })
                .SelectMany(t => t.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IIntegrationEventHandler<>)
                                                              && i.GetGenericArguments()[0].IsInstanceOfType(integrationEvent))
                    .Select(i => (t, i)));
            foreach (var (handlerType, handlerInterface) in handlerTypes)
            {
                var handler = ActivatorUtilities.CreateInstance(_serviceProvider, handlerType);
                await (Task)handlerInterface.GetMethod("Handle")!.Invoke(handler, new object[] { integrationEvent, null })!;
            }
        }
    }

    /// <summary>After a command's handler: save the staged changes, then dispatch the tracked aggregates' domain events.</summary>
    public class SaveChangesBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse> where TRequest : notnull
    {
        private readonly IDbContext _dbContext;
        private readonly IEventDispatcher _eventDispatcher;

        public SaveChangesBehavior(IDbContext dbContext, IEventDispatcher eventDispatcher)
        {
            _dbContext = dbContext;
            _eventDispatcher = eventDispatcher;
        }

        public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
        {
            var response = await next();
            var isCommand = request.GetType().GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICommand<>));
            if (!isCommand || _dbContext is not DbContext context) return response;

            var aggregates = context.ChangeTracker.Entries<IAggregate>().Select(e => e.Entity).ToList();
            await _dbContext.SaveChangesAsync(cancellationToken);
            foreach (var aggregate in aggregates)
            {
                var events = aggregate.GetDomainEvents();
                aggregate.ClearDomainEvents();
                foreach (var domainEvent in events)
                    await _eventDispatcher.SendAsync(domainEvent, domainEvent.GetType(), cancellationToken);
            }
            return response;
        }
    }

    public static class EventBusExtensions
    {
        /// <summary>The dispatcher, the in-process bus and the validate-before and save-after pipeline behaviours.</summary>
        public static IServiceCollection AddInProcessEventBus(this IServiceCollection services)
        {
            services.AddSingleton<InProcessBus>();
            services.AddScoped<IEventDispatcher, EventDispatcher>();
            services.AddTransient(typeof(IPipelineBehavior<,>), typeof(BuildingBlocks.Validation.ValidationBehavior<,>));
            services.AddTransient(typeof(IPipelineBehavior<,>), typeof(SaveChangesBehavior<,>));
            return services;
        }
    }
}

namespace BuildingBlocks.Validation
{
    using BuildingBlocks.Exceptions;

    /// <summary>Before a request's handler (BuildingBlocks.Validation): run its registered validators, throw the library's ValidationException on failures.</summary>
    public class ValidationBehavior<TRequest, TResponse>(IEnumerable<FluentValidation.IValidator<TRequest>> validators) : IPipelineBehavior<TRequest, TResponse> where TRequest : notnull
    {
        public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
        {
            var failures = new List<FluentValidation.Results.ValidationFailure>();
            foreach (var validator in validators)
                failures.AddRange((await validator.ValidateAsync(request, cancellationToken)).Errors);
            if (failures.Count > 0)
                throw new BuildingBlocks.Exceptions.ValidationException(string.Join("; ", failures.Select(f => f.ErrorMessage)))
                    { Errors = failures.ByProperty() };
            return await next();
        }
    }
}
