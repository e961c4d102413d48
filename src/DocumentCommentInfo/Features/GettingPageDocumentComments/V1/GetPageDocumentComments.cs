/*
 * Serves one page of comments for a document code over HTTP. The endpoint checks the body with the
 * registered validator and returns a 400 with the errors on failure; otherwise it sends the query
 * through the mediator. The handler filters comments by document code, record id and search text,
 * then applies the gRPC request's filters and orders. It counts the matches and maps the requested
 * slice to result records with page metadata.
 */
using System.ComponentModel.DataAnnotations;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.EfHelpers;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentCommentInfo.Features;
using FluentValidation;
using Mapster;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CustomSharedLib.DocumentsCommentInfo.Models;

namespace CustomSharedLib.DocumentCommentInfo.Features.GettingPageDocumentComments.V1;

public record GetPageDocumentComments(
    string docCode,
    Guid? recordId,
    string search = ""
) : IQuery<GetPageDocumentCommentsResult>
{
    public CommonGetPageReqDto? grpcReq { get; set; }
}

public record GetPageDocumentCommentsResult(
   List<DocumentCommentResult> Items,
   CommonPageInfoResDto PageInfo);

public class GetPageDocumentCommentsValidator : AbstractValidator<GetPageDocumentComments>
{
    public GetPageDocumentCommentsValidator()
    {
        RuleFor(x => x.docCode).NotNull().WithMessage("docCode is required!");
        // The query treats a null recordId as all records, but this rule rejects null, so only
        // Guid.Empty reaches that branch from the endpoint.
        RuleFor(x => x.recordId).NotNull().WithMessage("recordId is required!");
    }
}

public class GetPageDocumentCommentsHandler
    : IQueryHandler<GetPageDocumentComments, GetPageDocumentCommentsResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetPageDocumentCommentsHandler> _logger;

    public GetPageDocumentCommentsHandler(
        IDbContext context,
        ILogger<GetPageDocumentCommentsHandler> logger, IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    public async Task<GetPageDocumentCommentsResult> Handle(GetPageDocumentComments request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetPageDocumentComments), request);
        // Page size defaults to 10 when it is missing or not positive; for example, PageSize 0
        // becomes 10.
        var pageSize=(request.grpcReq?.PageSize??10);
pageSize=pageSize<=0?10:pageSize;

// Page index is 1-based: a missing or zero index becomes 1, so index 0 and index 1 both return the
// first page.
var pageIndex=(request.grpcReq?.PageIndex??0);
pageIndex = pageIndex > 0 ? pageIndex : 1;

        // A null or empty recordId matches every record of the document code, and an empty search
        // skips the Contains filter.
        var query = _context.Set<DocumentsComments>()
            .Where(x => x.DocCode == request.docCode &&
                        (request.recordId == null || request.recordId == Guid.Empty ||
                         x.RecordId == request.recordId) &&
                        (string.IsNullOrEmpty(request.search) || x.Comment.Contains(request.search)))
            .ApplyFilters(request.grpcReq?.FiltersV3)
            .ApplyFilters(request.grpcReq?.Filters??new (), _logger)
            .ApplyOrders(request.grpcReq?.Orders??new (), _logger);
        // Counts the whole filtered set before paging, so TotalItems covers all matches and not
        // just this page.
        var totalItems = await query.CountAsync();
        // Skips (pageIndex - 1) * pageSize rows; with index 3 and size 10 it skips 20 rows and
        // takes rows 21 to 30.
        var comments = await query.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToListAsync().ThenApply(p =>
            p.Select(f =>
            {
                return _mapper.Map<DocumentCommentResult>(f);
            })
        ).ThenApply(p => p.ToList());

        // Decimal division keeps the fraction so Ceiling rounds up: 25 items at size 10 gives 2.5,
        // reported as 3 pages.
        var totalPages = (decimal)totalItems / (decimal)pageSize;
        return new GetPageDocumentCommentsResult(comments, new CommonPageInfoResDto()
        {
            PageSize = pageSize,
            PageIndex = pageIndex,
            TotalItems = totalItems,
            TotalPages = (int)Math.Ceiling(totalPages)
        });
    }
}

[Route("api/{__tenant__}/x/GetPageDocumentComments/v1")]
[ModuleApiController("x")]
public class GetPageDocumentCommentsEndpoint : ServiceControllerBase
{
    public GetPageDocumentCommentsEndpoint(ILogger<GetPageDocumentCommentsEndpoint> logger) : base(logger)
    {
    }

    [HttpGet]
    public async Task<IResult> Get(string __tenant__, [FromBody] GetPageDocumentComments request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);
        var validator = HttpContext.RequestServices.GetRequiredService<IValidator<GetPageDocumentComments>>();
        var validResult = await validator.ValidateAsync(request, cancellationToken);
        // On failure the errors are copied into ModelState and returned as a 400 validation
        // problem, and the mediator is never called.
        if (validResult.IsValid == false)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validResult);
            validResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }

        var result = await Mediator.Send(request, cancellationToken);
        return Results.Json(result);
    }
}
