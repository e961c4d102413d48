/*
 * Lists every value of EnumDataTypes as an item carrying a 1-based position Id and the value's
 * name, then narrows the list by the requested Ids and search text. The endpoint reads the query
 * from the request body and validates it with the registered validator. It then sends the query
 * through MediatR to the handler and returns the result as JSON. The validator declares no rules,
 * so requests reach the handler unless another registered validator is resolved instead. The
 * handler builds its list from the enum alone and reads nothing from the database.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.ApprovalMatrixIntegration;
using CustomSharedLib.Enums;
using FluentValidation;
using FluentValidation.Results;
using Mapster;
using MapsterMapper;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace DynamicFieldsInfo.DataTypesInfo.Features.GettingAllDataTypes.V1;

#region Input DTO

public record GetAllDataTypes
    (List<string> Ids, string search = "") : IQuery<GetAllDataTypesResult>
{
    public CommonGetAllReqDto grpcReq { get; set; }
}

#endregion

#region OutPut DTO
public record GetAllDataTypesResult(List<DataTypeResult> Items);
public record DataTypeResult
{
    public int Id { get; set; }
    public string Datatype { get; set; }
}
#endregion

#region Validation

public class GetAllDataTypesValidator : AbstractValidator<GetAllDataTypes>
{
    public GetAllDataTypesValidator()
    {
    }
}


#endregion

public class GetAllDataTypesHandler
    : IQueryHandler<GetAllDataTypes, GetAllDataTypesResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetAllDataTypesHandler> _logger;

    public GetAllDataTypesHandler(IDbContext context
        , ILogger<GetAllDataTypesHandler> logger
        , IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    public async Task<GetAllDataTypesResult> Handle(GetAllDataTypes request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetAllDataTypes), request);
        // Enum.GetValues returns the values sorted by their underlying numbers, so positions
        // follow that order and not the order of declaration.
        var resultList = Enum.GetValues(typeof(EnumDataTypes))
    .Cast<EnumDataTypes>()
    .ToList();


        
        List<DataTypeResult> dataTypeResults = new();
        
        // Id is the item's position in the list, not the enum's numeric value. For example, with
        // three values the Ids are 1, 2 and 3, whatever numbers those values carry.
        int index = 1;
        foreach (var item in resultList)
        {
            dataTypeResults.Add(new ()
            {
                Id = index++,
                Datatype = item.ToString()
            });
        }

        // Ids and search narrow the list after the positions are given.
        if (request.Ids != null) dataTypeResults = dataTypeResults.Where(d => request.Ids.Contains(d.Id.ToString())).ToList();
        // Both filters run after numbering, so a kept item keeps its Id. The Ids filter compares
        // text, so "2" matches Id 2 but "02" does not, and an empty, non-null Ids list drops every
        // item. The search is a case-insensitive substring match, and an empty or null search
        // keeps all items.
        if (!string.IsNullOrEmpty(request.search)) dataTypeResults = dataTypeResults.Where(d => d.Datatype.Contains(request.search, StringComparison.OrdinalIgnoreCase)).ToList();

        await Task.Run(() => {});

        return new GetAllDataTypesResult(dataTypeResults);
    }
}

[Route("api/{__tenant__}/x/GetAllDataTypes/v1")]
[ModuleApiController("x")]
public class GetAllDataTypesEndpoint(ILogger<GetAllDataTypesEndpoint> logger) : ServiceControllerBase(logger)
{
    [HttpGet()]
    public async Task<IResult> Get(string __tenant__, [FromBody] GetAllDataTypes request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("API REQ {Endpoint}, {tenant}", HttpContext.Request.Path, __tenant__);

        // The validator is resolved from the request's services on each call, and
        // GetRequiredService throws if none is registered.
        ValidationResult valResult = await HttpContext.RequestServices
            .GetRequiredService<IValidator<GetAllDataTypes>>()
            .ValidateAsync(request, cancellationToken);

        // On failure the errors are copied into ModelState and a 400 with ValidationProblemDetails
        // is returned before the query is sent.
        if (!valResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, valResult);
            valResult.AddToModelState(ModelState);
            return TypedResults.BadRequest(new ValidationProblemDetails(ModelState));
        }

        // MediatR routes the query to GetAllDataTypesHandler; its result is serialized as JSON.
        var result = await Mediator.Send(request, cancellationToken);

        return Results.Json(result);
    }
}
