/*
 * Integration event handler that turns WarningIgnoreIntegrationEvent messages addressed to this
 * module into WarningIgnores rows. It tags the log context with the event name and id, and skips
 * events that have an empty id or name another module. It then checks ConsumedEvents for the event
 * id before adding the ignore and a matching ConsumedEvents row.
 */
using BuildingBlocks.EFCore;
using BuildingBlocks.EventBus;
using BuildingBlocks.EventBus.Abstractions;
using BuildingBlocks.EventBus.Attr;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations;
using CustomSharedLib;
using CustomSharedLib.ConsumeEvents.Models;
using CustomSharedLib.WarningIgnoreInfo.Models;
using MediatR;
using Microsoft.Extensions.Logging;
using Serilog.Context;
using System.Reflection;

namespace CustomSharedLib.ConsumeEvents
{
    public class WarningIgnoreConsumerHandler : IIntegrationEventHandler<WarningIgnoreIntegrationEvent>
    {
        private readonly IMediator _mediator;
        private readonly ILogger<WarningIgnoreConsumerHandler> _logger;
        private readonly IDbContext _context;
        public WarningIgnoreConsumerHandler(IMediator mediator, ILogger<WarningIgnoreConsumerHandler> logger, IDbContext context)
        {
            _mediator = mediator ?? throw new ArgumentNullException(nameof(mediator));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _context = context;
        }

        public async Task Handle(WarningIgnoreIntegrationEvent @event, IEventConsumeContext context)
        {
            // The IEC log property uses the EventNameAttribute name when present, else the CLR
            // type name.
            using (LogContext.PushProperty("IEC", @event.GetType().GetCustomAttribute<EventNameAttribute>()?.Name ?? @event.GetType().Name))
            {
                // An event with an empty EventId is dropped with nothing stored.
                if (@event.EventId != Guid.Empty)
                {
                    using (LogContext.PushProperty("EventId", @event.EventId))
                    {
                        // Events whose ModelName differs from CustomSharedLibExtensions.ModuleName
                        // are ignored.
                        if (@event.ModelName == CustomSharedLibExtensions.ModuleName){
                            // A redelivered event (same EventId, recorded in ConsumedEvents) is
                            // not stored again.
                            if (await _context.Set<ConsumedEvents>().AnyAsync(f => f.eventId == @event.EventId.ToString()))
                            {
                                // Returning here leaves the ignore stored on first delivery as the
                                // only one for this event.
                                return;
                            }
                            // Each ignore gets a fresh Guid and a UTC creation time; model name,
                            // value and transaction id come from the event.
                            WarningIgnores wrngIgn = new WarningIgnores() { Id = Guid.NewGuid(), ModelName = @event.ModelName, TheValue = @event.TheValue, TransactionId = @event.TransactionId, CreatedAt = DateTime.UtcNow };

                            await _context.Set<WarningIgnores>().AddAsync(wrngIgn);
                            // Save stores the ignore and the consumed event together.
                            await ConsumedEvents.Save(new ConsumedEvents() { Id = Guid.NewGuid(), eventId = @event.EventId.ToString(), recordId = wrngIgn.Id.ToString(), flag = "warningignore" }, _context);
                        }

                        return;
                    }
                }
            }
        }
    }
}
