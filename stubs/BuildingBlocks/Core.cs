// Stand-in for the maker's private framework BuildingBlocks (CQRS, events, aggregates): only what src/ calls.
using BuildingBlocks.Core.Event;
using MediatR;

namespace BuildingBlocks.Core.CQRS
{
    public interface ICommand<TResult> : IRequest<TResult> { }
    public interface ICommandHandler<TCommand, TResult> : IRequestHandler<TCommand, TResult> where TCommand : ICommand<TResult> { }
    public interface IQuery<TResult> : IRequest<TResult> { }
    public interface IQueryHandler<TQuery, TResult> : IRequestHandler<TQuery, TResult> where TQuery : IQuery<TResult> { }
}

namespace BuildingBlocks.Core.Event
{
    public interface IEvent { }
    public interface IDomainEvent : IEvent { }
    public interface IIntegrationEvent : IEvent { }
    public interface IInternalCommand { }
}

namespace BuildingBlocks.Core
{
    public interface IEventMapper
    {
        IIntegrationEvent MapToIntegrationEvent(IDomainEvent @event);
        IInternalCommand MapToInternalCommand(IDomainEvent @event);
    }

    public interface IEventDispatcher
    {
        Task SendAsync<T>(T @event, Type type = null, CancellationToken cancellationToken = default) where T : IEvent;
    }
}

namespace BuildingBlocks.Core.Model
{
    public interface IAggregate
    {
        IReadOnlyList<IDomainEvent> GetDomainEvents();
        void ClearDomainEvents();
    }

    public abstract record Aggregate<TId> : IAggregate
    {
        // a field, not a property: EF and Mapster don't see it; `with` copies share it with the tracked entity
        private readonly List<IDomainEvent> _domainEvents = new();

        public TId Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }

        public void AddDomainEvent(IDomainEvent domainEvent) => _domainEvents.Add(domainEvent);
        public IReadOnlyList<IDomainEvent> GetDomainEvents() => _domainEvents.ToList();
        public void ClearDomainEvents() => _domainEvents.Clear();
    }
}
