using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.LookupConfigs;
using FluentValidation;
using Mapster;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using static CustomSharedLib.DocumentDictionaryInfo.Features.GettingAllModuleDictionaryDocuments.V1.GetAllModuleDictionaryDocuments;

namespace CustomSharedLib.DocumentDictionaryInfo.Features.GettingAllModuleDictionaryDocuments.V1
{
    /// <summary>
    /// This is the merged row returned per lookup entry. An Id of 0 marks an entry with no stored
    /// definition.
    /// </summary>
    public record DictionaryDocumentResult
    {
        //
        // Summary:
        //     Gets or sets the document identifier.
        //
        // Remarks:
        //     The document identifier is the primary key of the document.
        public int Id { get; set; } = default!;

        //
        // Summary:
        //     Gets or sets the class code.
        //
        // Remarks:
        //     The class code is a unique identifier for the class.
        public string DocCode { get; set; }

        //
        // Summary:
        //     Gets or sets the class name.
        public string DocName { get; set; }

        //
        // Summary:
        //     Gets or sets the class description.
        public string? Description { get; set; }
        public string? Description_ar { get; set; }

        //
        // Summary:
        //     Gets or sets a value indicating whether the class is enabled.
        public bool? IsEnabled { get; set; } = true;

        //
        // Summary:
        //     Gets or sets a value indicating whether the class has an approval matrix.
        public bool? HasApprovalMatrix { get; set; } = false;

        //
        // Summary:
        //     Gets or sets a value indicating whether the class is recurring.
        public bool? CanRecurring { get; set; } = false;

        //
        // Summary:
        //     Gets or sets a value indicating whether the class allows dynamic fields.
        //
        // Remarks:
        //     The class allows dynamic fields if it is true.
        public bool? AllowDynamicFields { get; set; } = false;

        //
        // Summary:
        //     Gets or sets a value indicating whether the class allows attachments.
        //
        // Remarks:
        //     The class allows attachments if it is true.
        public bool? AllowAttachments { get; set; } = false;

        //
        // Summary:
        //     Gets or sets a value indicating whether the class allows comments.
        //
        // Remarks:
        //     The class allows comments if it is true.
        public bool? AllowComments { get; set; } = false;
    }

    /// <summary>
    /// This is one entry from the lookup source. DocDesc may be null, so callers fall back to
    /// DocCode.
    /// </summary>
    public record DictionaryDocumentLookupResult
    {
        //
        // Summary:
        //     Gets or sets the class code.
        //
        // Remarks:
        //     The class code is a unique identifier for the class.
        public string DocCode { get; set; }

        //
        // Summary:
        //     Gets or sets the class name.
        public string? DocDesc { get; set; }
        public string? DocDesc_ar { get; set; }
    }

    public class GetAllModuleDictionaryDocumentsValidator :
      AbstractValidator<GetAllModuleDictionaryDocuments>
    {
        public GetAllModuleDictionaryDocumentsValidator()
        {
        }
    }
    public class GetAllModuleDictionaryDocumentsHandler(IDbContext context, ILogger<GetAllModuleDictionaryDocumentsHandler> logger, IMapper mapper
        , ICustomEntityLookup entityLookup)
     : IQueryHandler<GetAllModuleDictionaryDocuments, List<DictionaryDocumentResult>>
    {
        private readonly IMapper _mapper = mapper;
        private readonly IDbContext _context = context;
        private readonly ILogger<GetAllModuleDictionaryDocumentsHandler> _logger = logger;
        private readonly ICustomEntityLookup _entityLookup = entityLookup;

        public async Task<List<DictionaryDocumentResult>> Handle(GetAllModuleDictionaryDocuments request, CancellationToken cancellationToken)
        {
            // The whole request object is written to the log.
            _logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetAllModuleDictionaryDocuments), request);

            // Get
            var lstLookup = await _entityLookup.GetAllDocumentsCanLookup(request.isForLookup);

            // A null IsEnabled counts as enabled. All matching rows are loaded before the join, so
            // the join runs in memory and not in SQL.
            var lstDocs = await _context.Set<CustomSharedLib.DocumentDictionaryInfo.Models.Documents>().Where(f => (f.IsEnabled ?? true) == true).ToListAsync();


            // This is a left outer join done in memory. Every lookup entry yields at least one
            // result, and it repeats once per stored row that shares its DocCode. Stored rows
            // whose DocCode is not in the lookup are dropped. For example, lookup entry "X" with
            // no stored row gives Id 0, DocCode "X", DocName taken from DocDesc or else "X", and
            // IsEnabled null.
            var dictionaryDocumentResults = lstLookup
                .GroupJoin(lstDocs,
                    lst => lst.DocCode,
                    d => d.DocCode,
                    (lst, dd) => new { lst, dd })
                .SelectMany(
                c => c.dd.DefaultIfEmpty(),
                (c, d) => new DictionaryDocumentResult
                {
                    Id = d?.Id ?? 0,
                    DocCode = d?.DocCode ?? c.lst.DocCode,
                    DocName = d?.DocName ?? c.lst.DocDesc ?? c.lst.DocCode,
                    Description = c.lst.DocDesc,
                    Description_ar = d?.Description_ar ?? c.lst.DocDesc_ar,
                    AllowDynamicFields = d?.AllowDynamicFields,
                    HasApprovalMatrix = d?.HasApprovalMatrix,
                    CanRecurring = d?.CanRecurring,
                    AllowAttachments = d?.AllowAttachments,
                    AllowComments = d?.AllowComments,
                    IsEnabled = d?.IsEnabled
                });

            return dictionaryDocumentResults.ToList();

        }
    }

    /// <summary>
    /// The tenant is taken from the first route segment.
    /// </summary>
    [Route("api/{__tenant__}/x/GetAllModuleDictionaryDocuments/v1")]
    [ModuleApiController("x")]
    public class GetAllModuleDictionaryDocumentsEndpoint(ILogger<GetAllModuleDictionaryDocumentsEndpoint> logger) : ServiceControllerBase(logger)
    {

        [HttpGet]
        public async Task<IResult> Get(string __tenant__, [FromBody] GetAllModuleDictionaryDocuments request, CancellationToken cancellationToken)
        {
            _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);
            // The validator is resolved per request. On failure a 400 with the model-state errors
            // is returned and the query is not sent.
            var validator = await HttpContext.RequestServices.GetRequiredService<IValidator<GetAllModuleDictionaryDocuments>>().ValidateAsync(request, cancellationToken);
            if (!validator.IsValid)
            {
                _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validator);
                validator.AddToModelState(ModelState);
                return Results.BadRequest(new ValidationProblemDetails(ModelState));
            }

            var response = await Mediator.Send(request, cancellationToken);
            return Results.Json(response);
        }
    }
}
