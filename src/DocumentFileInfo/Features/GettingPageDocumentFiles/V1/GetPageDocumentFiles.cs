/*
 * Serves one page of document-file records for a document code, with a total count for paging. An
 * HTTP GET endpoint checks the query record with the registered validator, which requires the code
 * and record id, then sends it through Mediator to the handler. The handler builds one filtered,
 * ordered EF query and runs it twice, once for the count and once for the current page. It then
 * maps each entity and derives the page info from the count.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.EfHelpers;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.DocumentFileInfo.Models;
using FluentValidation;
using Google.Protobuf.Collections;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DocumentFileInfo.Features.GettingPageDocumentFiles.V1;

public record GetPageDocumentFiles(string docCode, Guid? recordId, string search = "")
: IQuery<GetPageDocumentFilesResult>
{
    public CommonGetPageReqDto grpcReq { get; set; } = default!;
}
public record GetPageDocumentFilesResult(List<DocumentFileResult> Items, CommonPageInfoResDto PageInfo);

public class GetPageDocumentFilesValidator:AbstractValidator<GetPageDocumentFiles>
{
    public GetPageDocumentFilesValidator() {

        RuleFor(x => x.docCode)
            .NotNull().WithMessage("docCode is required!");

        RuleFor(x => x.recordId)
            .NotNull().WithMessage("recordId is required!");
    }
}
public class GetPageDocumentFilesHandler: IQueryHandler<GetPageDocumentFiles, GetPageDocumentFilesResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetPageDocumentFilesHandler> _logger;

    public GetPageDocumentFilesHandler(IDbContext context, ILogger<GetPageDocumentFilesHandler> logger,
        IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }
    public async Task<GetPageDocumentFilesResult> Handle(GetPageDocumentFiles request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", "GetPageDocumentFiles", request);

        // When grpcReq is null, or its values are not positive, the defaults are page 1 and size
        // 10; for example, PageSize 0 with PageIndex -3 becomes size 10, page 1.
        int pageIndex = request.grpcReq?.PageIndex ?? 1;
        int pageSize = request.grpcReq?.PageSize ?? 10;
        pageSize = pageSize <= 0 ? 10 : pageSize;
        pageIndex = pageIndex > 0 ? pageIndex : 1;

        // عدم استفاده از ToList و ترتیب حفظ می‌شود
        var query = _context.Set<DocumentsFiles>().Where(x =>
                x.DocCode == request.docCode &&
                (request.recordId == null || request.recordId == Guid.Empty || x.RecordId == request.recordId) &&
                (string.IsNullOrEmpty(request.search) || x.FileName.Contains(request.search)))
            .ApplyFilters(request.grpcReq?.FiltersV3 )
            .ApplyFilters(request.grpcReq?.Filters ?? new MapField<string , CommonPropFilterItemDto>(),_logger)
            .ApplyOrders(request.grpcReq?.Orders ?? new MapField<string, CommonPropOrderValue>(),_logger);

        // گرفتن تعداد بدون اجرا روی کل داده‌ها
        var count = await query.CountAsync();

        // گرفتن فقط صفحه جاری
        var paginatedItems = await query.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToListAsync();

        // The page was taken with Skip((pageIndex - 1) * pageSize), so page 3 of size 10 skips 20
        // rows; a page past the end yields an empty list while count still reflects all matches.
        var items = paginatedItems.Select(f => _mapper.Map<DocumentFileResult>(f)).ToList();

        // Decimal division keeps the fraction: 25 items at size 10 give 2.5, which Math.Ceiling
        // turns into 3 pages, while 0 items give 0 pages.
        decimal totalPages = count / (decimal)Math.Max(pageSize , 1);

        // محاسبه اطلاعات صفحه‌بندی
        var pageInfo = new CommonPageInfoResDto
        {
            PageSize = pageSize,
            PageIndex = pageIndex,
            TotalItems = count,
            TotalPages = (int)Math.Ceiling(totalPages)
        };

        return new GetPageDocumentFilesResult(items, pageInfo);
    }
}
[Route("api" + "/{__tenant__}/" + "x/" + nameof(GetPageDocumentFiles) + "/v1")]
[ModuleApiController("x")]
public class GetPageDocumentFilesEndpoint: ServiceControllerBase
{
    public GetPageDocumentFilesEndpoint(ILogger<GetPageDocumentFilesEndpoint> logger) : base(logger)
    {
    }

    [HttpGet]
    public async Task<IResult> Get(string __tenant__, [FromBody] GetPageDocumentFiles request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);

        // The validator is resolved per request from the request's service provider; on failure,
        // its errors are copied into ModelState and returned as a 400 ValidationProblemDetails,
        // and the handler is never reached.
        var validator = HttpContext.RequestServices.GetRequiredService<IValidator<GetPageDocumentFiles>>();
        var validateResult = await validator.ValidateAsync(request, cancellationToken);

        if(!validateResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validateResult);

            validateResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }

        var result = await Mediator.Send(request, cancellationToken);

        // The handler's result, the mapped items plus the page info, is serialized as JSON.
        return Results.Json(result);
    }
}
