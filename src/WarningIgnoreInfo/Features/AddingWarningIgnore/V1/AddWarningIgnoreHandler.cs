/*
 * Handles the acknowledgement command in one of two ways. When ModelName equals this module's name
 * it stores a WarningIgnores row directly. Otherwise it dispatches a WarningIgnoreDomainEvent with
 * the same fields plus OtherDetails. Both paths return true, and failures come out as exceptions.
 */
using CustomSharedLib.WarningIgnoreInfo.Models;

namespace CustomSharedLib.WarningIgnoreInfo.Features.AddingWarningIgnore.V1;

public class AddWarningIgnoreHandler : ICommandHandler<AddWarningIgnore, bool>
{
    private readonly IDbContext _context;
    private readonly ILogger<AddWarningIgnoreHandler> _logger;
    private readonly IMapper _mapper;

    private readonly IEventDispatcher _eventDispatcher;

    public AddWarningIgnoreHandler(IDbContext context,
        ILogger<AddWarningIgnoreHandler> logger, IMapper mapper, IEventDispatcher eventDispatcher)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
        this._eventDispatcher = eventDispatcher;
    }

    public async Task<bool> Handle(AddWarningIgnore request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("CommandHandler {Command}, Request {Request}",
            nameof(AddWarningIgnore), request);
        Guard.Against.Null(request, nameof(request));
        if (request.ModelName == CustomSharedLibExtensions.ModuleName)
        {
            // A command whose Id is already stored is rejected with 400, so sending the same
            // command twice does not add a second row.
            var res = _context.Set<WarningIgnores>().Where(f => f.Id == request.Id).FirstOrDefault();
            if (res != null)
            {
                throw new ValidationException(message: $"Invalid Id", StatusCodes.Status400BadRequest);
            }

            // CreatedAt is stored in UTC and is the field the warning service sorts on to choose
            // the newest match; OtherDetails is not kept on this path.
            var entity = new WarningIgnores
            {
                Id = request.Id,
                ModelName = request.ModelName,
                TheValue = request.TheValue,
                TransactionId = request.TransactionId,
                CreatedAt = DateTime.UtcNow
            };
            await _context.Set<WarningIgnores>().AddAsync(entity);
            await _context.SaveChangesAsync();
        }
        else
        {
            var integrationEvent = new WarningIgnoreDomainEvent()
            {
                ModelName = request.ModelName,
                TheValue = request.TheValue,
                TransactionId = request.TransactionId,
                OtherDetails = request.OtherDetails
            };
            await _eventDispatcher.SendAsync(integrationEvent, typeof(WarningIgnoreDomainEvent));
        }

        return true;
    }
}
