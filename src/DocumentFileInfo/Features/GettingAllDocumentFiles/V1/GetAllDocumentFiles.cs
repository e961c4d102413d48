/*
 * Returns all document-file records for one document code as mapped result objects, without
 * paging. The query record carries the code, an optional record id, an optional id list and a
 * search text, plus an optional gRPC request whose filters and orders are layered on after the
 * base predicate. The validator requires only the code. The handler builds one EF query, loads
 * every match and maps each entity.
 */
using BuildingBlocks.ServiceContracts.EfHelpers;
using Google.Protobuf.Collections;
using MapsterMapper;
using Microsoft.AspNetCore.Mvc;
using App.Grpc.Protobuf.Common.v1.DTO;
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using CustomSharedLib.DocumentFileInfo.Models;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.DocumentFileInfo.Features.GettingAllDocumentFiles.V1;

/// <summary>
/// When Ids is non-null, the handler matches by id alone and ignores recordId and search; an empty
/// list then matches nothing.
/// </summary>
public record GetAllDocumentFiles(string docCode, Guid? recordId,List<string> Ids, string search = "")
: IQuery<GetAllDocumentFilesResult>
{
    /// <summary>
    /// When this is left null, the handler passes null FiltersV3 and empty Filters and Orders maps,
    /// so only the base predicate applies.
    /// </summary>
    public CommonGetAllReqDto grpcReq { get; set; } = default!;
}
public record GetAllDocumentFilesResult(List<DocumentFileResult> Items);

public class GetAllDocumentFilesValidator:AbstractValidator<GetAllDocumentFiles>
{
    public GetAllDocumentFilesValidator() {

        RuleFor(x => x.docCode)
            .NotNull().WithMessage("{PropertyName} is required!");
    }
}
public class GetAllDocumentFilesHandler: IQueryHandler<GetAllDocumentFiles, GetAllDocumentFilesResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetAllDocumentFilesHandler> _logger;

    public GetAllDocumentFilesHandler(IDbContext context, ILogger<GetAllDocumentFilesHandler> logger, IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }
    public async Task<GetAllDocumentFilesResult> Handle(GetAllDocumentFiles request,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", "GetAllDocumentFiles", request);

        Guard.Against.Null(request);
        // Ids are compared with Id.ToString(), so each entry must equal the key's string form; a
        // null or Guid.Empty recordId and an empty search each drop their condition.
        var items= await _context.Set<DocumentsFiles>().Where(x =>
                x.DocCode == request.docCode &&
                (request.Ids != null ?
                request.Ids.Contains(x.Id.ToString()) :
                (request.recordId == null || request.recordId == Guid.Empty || x.RecordId == request.recordId) && (string.IsNullOrEmpty(request.search) || x.FileName.Contains(request.search)))

                )
            .ApplyFilters(request.grpcReq?.FiltersV3 )
            .ApplyFilters(request.grpcReq?.Filters ?? new MapField<string , CommonPropFilterItemDto>(),_logger)
            .ApplyOrders(request.grpcReq?.Orders ?? new MapField<string, CommonPropOrderValue>(),_logger)
            .ToListAsync();

        var result = items.Select(f => _mapper.Map<DocumentFileResult>(f)).ToList();

        return new GetAllDocumentFilesResult(result);
    }
}
