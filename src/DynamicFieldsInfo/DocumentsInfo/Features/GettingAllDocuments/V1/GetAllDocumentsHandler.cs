/*
 * Returns the id, code and name of documents that are enabled and allow dynamic fields, narrowed
 * by requested Ids and a search on the code. Extra filters and ordering come from the optional
 * gRPC request. The handler builds one query over the documents set, runs it once with ToList and
 * copies each row into a result item. The endpoint validates the body, sends the query through
 * MediatR and returns the result as JSON.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.EfHelpers;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using FluentValidation;
using FluentValidation.Results;
using Mapster;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DynamicFieldsInfo.DocumentsInfo.Features.GettingAllDocuments.V1;

public class GetAllDocumentsHandler
    : IQueryHandler<GetAllDocuments, GetAllDocumentsResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetAllDocumentsHandler> _logger;

    public GetAllDocumentsHandler(IDbContext context,
        ILogger<GetAllDocumentsHandler> logger
        , IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    /// <summary>
    /// Works synchronously and wraps the finished result in Task.FromResult, so the database read
    /// happens on the calling thread.
    /// </summary>
    public Task<GetAllDocumentsResult> Handle(GetAllDocuments request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetAllDocuments), request);
        // A null Ids list or an empty search switches that condition off. Ids are compared with
        // the Id as text. Search lowers both sides, so "inv" matches a DocCode of "INV-01".
        // FiltersV3, then Filters, then Orders apply after these conditions; with no grpcReq,
        // Filters and Orders fall back to empty arrays while FiltersV3 receives null.
        var documents = _context.Set<CustomSharedLib.DocumentDictionaryInfo.Models.Documents>()
            .Where(f => f.AllowDynamicFields == true && f.IsEnabled == true
                        && (request.Ids == null || request.Ids.Contains(f.Id.ToString()))
                        && (string.IsNullOrEmpty(request.search) || f.DocCode.ToLower().Contains(request.search.ToLower())))
             .ApplyFilters(request.grpcReq?.FiltersV3)
             .ApplyFilters(request.grpcReq?.Filters ?? [], _logger)
            .ApplyOrders(request.grpcReq?.Orders ?? [], _logger).ToList();

        List<DocumentResult> resultDocs = new();
        
        // With no matching documents the list stays empty, so the result holds an empty list
        // rather than null.
        if (documents.Any())
        {
            foreach (var document in documents)
            {
                resultDocs.Add(new ()
                {
                    Id = document.Id,
                    DocCode = document.DocCode,
                    DocName = document.DocName,
                });
            }
        }
        
        return Task.FromResult(new GetAllDocumentsResult(resultDocs));
    }
}



[Route("api/{__tenant__}/x/GetAllDocuments/v1")]
[ModuleApiController("x")]
public class GetAllDocumentsEndpoint(ILogger<GetAllDocumentsEndpoint> logger)
    : ServiceControllerBase(logger)
{
    /// <summary>
    /// GET that takes its query from the request body, validated the same way as the data types
    /// endpoint.
    /// </summary>
    [HttpGet]
    public async Task<IResult> Get(string __tenant__, [FromBody] GetAllDocuments request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);

        ValidationResult valResult = await HttpContext.RequestServices
            .GetRequiredService<IValidator<GetAllDocuments>>()
            .ValidateAsync(request, cancellationToken);

        // Invalid requests return 400 with the validation errors and never reach the handler.
        if (!valResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, valResult);
            valResult.AddToModelState(ModelState);
            return TypedResults.BadRequest(new ValidationProblemDetails(ModelState));
        }

        // MediatR dispatches to GetAllDocumentsHandler, and its result is returned as JSON.
        var result = await Mediator.Send(request, cancellationToken);

        return Results.Json(result);
    }
}
