/*
 * Returns one document log by Id, with its detail rows, JSON detail rows and lines attached. The
 * validator checks the request, and the handler reads the header first. Only when the header is
 * found does it run the three child queries on the same Id and copy their mapped lists onto the
 * mapped header. When no header is found, it ends in NotFoundException.
 */
using BuildingBlocks.EFCore;
using CustomSharedLib.DocumentLogInfo.Contract;
using CustomSharedLib.DocumentLogInfo.Models;
using FluentValidation;
using Mapster;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;

namespace CustomSharedLib.DocumentLogInfo.Features.GettingByIdDocumentLog.V1
{
    public record GetByIdDocumentLog(Guid Id) : IQuery<DocumentLogResult>;
    public class GetByIdDocumentLogValidator : AbstractValidator<GetByIdDocumentLog>
    {
        public GetByIdDocumentLogValidator()
        {
            RuleFor(x => x.Id).NotNull().WithMessage("Id is required!");

        }
    }
    /// <summary>
    /// Loads one document log header, then its detail rows, JSON payloads and line entries as
    /// separate queries on DocumentLogId; each line comes with its own detail rows.
    /// </summary>
    public class GetByIdDocumentLogHandler
        : IQueryHandler<GetByIdDocumentLog, DocumentLogResult>
    {
        private readonly IMapper _mapper;
        private readonly IDbContext _context;
        private readonly ILogger<GetByIdDocumentLogHandler> _logger;

        public GetByIdDocumentLogHandler(IDbContext context, ILogger<GetByIdDocumentLogHandler> logger, IMapper mapper)
        {
            _context = context;
            _logger = logger;
            _mapper = mapper;
        }

        public async Task<DocumentLogResult> Handle(GetByIdDocumentLog request, CancellationToken cancellationToken)
        {
            // The header is read without tracking because it is only mapped and returned, never
            // saved. The result is null when no header has this Id.
            var documentLog
                        = await _context.Set<DocumentLogs>()
                            .AsNoTracking()
                            .Where(x => x.Id == request.Id)
                            .FirstOrDefaultAsync();


            // This is logged before the null check, so a miss is logged too.
            _logger.LogInformation("{0}", documentLog);
            if (documentLog != null)
            {
                // Child rows are queried by DocumentLogId rather than loaded through the header,
                // and each row is mapped on its own. An Id with no children gives empty lists, not
                // null.
                var details
                    = _context.Set<DocumentLogDetails>()
                          .AsNoTracking()
                          .Where(x => x.DocumentLogId == request.Id)
                          .Select(f => _mapper.Map<DocumentLogDetailsResult>(f)).ToList();

                var detailsJsons
                    = _context.Set<DocumentLogDetailsJson>()
                            .AsNoTracking()
                            .Where(x => x.DocumentLogId == request.Id)
                            .Select(f => _mapper.Map<DocumentLogDetailsJsonResult>(f)).ToList();

                // Both Includes load each line's detail and JSON detail rows, so mapping a line to
                // DocumentLogLineResult sees its children.
                var lines
                    = _context.Set<DocumentLogLines>()
                            .AsNoTracking()
                            .Include(x => x.DocumentLogLineDetails)
                            .Include(x => x.DocumentLogLineDetailsJson)
                            .Where(x => x.DocumentLogId == request.Id)
                            .Select(f => _mapper.Map<DocumentLogLineResult>(f)).ToList();

                // The header is mapped first, then its three collections are set from the separate
                // queries, replacing whatever the header mapping put there.
                var logResult = _mapper.Map<DocumentLogResult>(documentLog);
                logResult.DocumentLogDetails = details;
                logResult.DocumentLogDetailsJson = detailsJsons;
                logResult.DocumentLogLines = lines;

                return logResult;
            }
            else
            {
                // A missing header is reported as NotFoundException carrying the requested Id,
                // instead of returning null.
                throw new NotFoundException($"در ساختار لاگ سند   با شماره وارد شده {request.Id}، پیدا نشد.");
            }
        }


    }
}
