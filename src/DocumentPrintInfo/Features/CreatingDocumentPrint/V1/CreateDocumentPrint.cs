/*
 * Creates a document print record over HTTP. The endpoint validates the command with the
 * registered validator and, only if it passes, sends it through the mediator to the handler. The
 * handler resolves docCode to a Documents row, rejects a command Id that already exists, builds a
 * DocumentsPrints entity with defaults for missing values, adds it to the context and attaches a
 * domain event mapped from it. The handler never calls SaveChanges; it only stages the entity.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.Core.Event;
using BuildingBlocks.Exceptions;
using BuildingBlocks.Web;
using FluentValidation;
using MapsterMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DocumentPrintInfo.Features.CreatingDocumentPrint.V1;
    public record CreateDocumentPrint(string docCode
        , Guid recordId
        , int? printsCount
        , string notes
                                 ) : ICommand<DocumentPrintResult>
    {
        /// <summary>
        /// Defaults to a fresh Guid when the body omits it. The handler uses it as the primary key,
        /// so resending the same Id produces a conflict.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
    }

    public record DocumentPrintCreatedDomainEvent() : DocumentPrintResult, IDomainEvent;

    public class CreateDocumentPrintValidator : AbstractValidator<CreateDocumentPrint>
    {
        public CreateDocumentPrintValidator()
        {
            // For the Guid recordId, NotEmpty rejects Guid.Empty. printsCount and notes are not
            // validated here because the handler supplies defaults for them.
            RuleFor(x => x.docCode).NotEmpty().WithMessage("{PropertyName} must not be null");
            RuleFor(x => x.recordId).NotEmpty().WithMessage("{PropertyName} must not be null");
        }
    }

    public class CreateDocumentPrintHandler(BuildingBlocks.EFCore.IDbContext context,
                                            Microsoft.Extensions.Logging.ILogger<CreateDocumentPrintHandler> logger,
                                            IMapper mapper
                                           ) : ICommandHandler<CreateDocumentPrint, DocumentPrintResult>
{

    public async Task<DocumentPrintResult> Handle(CreateDocumentPrint request, CancellationToken cancellationToken)
        {
            logger.LogInformation("CommandHandler {Command}, Request {Request}", nameof(CreateDocumentPrint), request);
            //check null
            Guard.Against.Null(request, nameof(request));
            //check docCode
            var document = await context.Set< CustomSharedLib.DocumentDictionaryInfo.Models.Documents>()
                                .Where(x => x.DocCode == request.docCode)
               .FirstOrDefaultAsync(cancellationToken);
            // Holds the id of the matched Documents row, which becomes the new print's DocumentId.
            int sourceDocId = 0;


            // An unknown docCode fails with a 400 validation exception before any print row is
            // built.
            if (document == null)
                throw new BuildingBlocks.Exceptions.ValidationException($"This docCode is invalid", StatusCodes.Status400BadRequest);
            else
                sourceDocId = document.Id;

            // FindAsync checks tracked entities before querying the database, so an Id added
            // earlier in the same context also conflicts.
            if (await context.Set<CustomSharedLib.DocumentPrintInfo.Models.DocumentsPrints>().FindAsync(new object[] { request.Id }, cancellationToken) is not null)
                throw new ConflictException($"RECORD ALREADY EXISTS {request.Id}");

            // PrintsCount falls back to 1 for null, zero or negative input: null > 0 is false, so
            // 3 stays 3 while null or -2 become 1. A null notes value is stored as an empty
            // string.
            var documentPrint = new CustomSharedLib.DocumentPrintInfo.Models.DocumentsPrints()
            {
                Id = request.Id,
                DocCode = request.docCode,
                PrintsCount = request.printsCount > 0 ? request.printsCount.HasValue ? request.printsCount.Value : 1 : 1,
                RecordId = request.recordId,
                DocumentId = sourceDocId,
                Notes=request.notes??""
            };
            // AddAsync only marks the entity as Added; the insert happens when the context is
            // saved elsewhere.
            var newItem = (await context.Set<CustomSharedLib.DocumentPrintInfo.Models.DocumentsPrints>().AddAsync(documentPrint, cancellationToken)).Entity;
            // add to domain event
            var domainEvent = mapper.Map<DocumentPrintCreatedDomainEvent>(newItem);
            // The event is raised from the tracked entity, so its contents match what was staged.
            newItem.AddDomainEvent(domainEvent);
            // return
            return mapper.Map<DocumentPrintResult>(newItem);
        }
    }

[Route("api/{__tenant__}/x/CreateDocumentPrint/v1")]
[BuildingBlocks.ServiceContracts.ModuleContract.ModuleApiController(moduleName: "x")]
public class CreateDocumentPrintEndpoint(Microsoft.Extensions.Logging.ILogger<CreateDocumentPrintEndpoint> logger)
       : BuildingBlocks.Web.ServiceControllerBase(logger)
{
    #region [- Requests -]
    [HttpPost]
        public async Task<Microsoft.AspNetCore.Http.IResult> Post(string __tenant__,[FromBody] CreateDocumentPrint request, CancellationToken cancellationToken)
        {
        // The validator is resolved per request from the request's service provider rather than
        // injected into the constructor.
        var validator = HttpContext.RequestServices.GetRequiredService<IValidator<CreateDocumentPrint>>();
        var ValidResult = await validator.ValidateAsync(request, cancellationToken);
            if (!ValidResult.IsValid)
            {
                    logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path,  ValidResult);
                    // Copying the failures into ModelState lets the 400 response list the messages
                    // per property.
                    ValidResult.AddToModelState(this.ModelState);
                    return Microsoft.AspNetCore.Http.Results.BadRequest(new ValidationProblemDetails(this.ModelState));
                }
                // The handler's result is returned as JSON.
                return   Microsoft.AspNetCore.Http.Results.Json(await Mediator.Send(request, cancellationToken));
        }
        #endregion
    }
