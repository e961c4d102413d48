/*
 * Registers a new approval-matrix model row from a request and exposes that operation over HTTP.
 * The endpoint validates the request with a FluentValidation validator, then sends it through
 * Mediator to the handler. The handler parses the model name into EnumOrderSourceModel and picks a
 * document code for it. It then checks the amount, settles the URL and rejects duplicates. Finally
 * it adds an ApprovalModels entity to the shared IDbContext and maps that entity to the returned
 * result.
 */
using Ardalis.GuardClauses;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.Exceptions;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using BuildingBlocks.ServiceContracts.ModuleContract;
using BuildingBlocks.Web;
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using MapsterMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.AddingApprovalMatrix.V1;

public class AddApprovalMatrixHandler : ICommandHandler<AddApprovalMatrix, ApprovalMatrixResult>
{
    private readonly IDbContext _context;
    private readonly ILogger<AddApprovalMatrixHandler> _logger;
    private readonly IMapper _mapper;

    public AddApprovalMatrixHandler(IDbContext context, ILogger<AddApprovalMatrixHandler> logger, IMapper mapper)
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    public async Task<ApprovalMatrixResult> Handle(AddApprovalMatrix request, CancellationToken cancellationToken)
    {
        Guard.Against.Null(request, nameof(request));

        // Enum.Parse is case-sensitive and throws for a null or unknown name before the switch
        // runs. A numeric string with no matching member parses to an undefined value and lands in
        // the default branch.
        var enumModel = (EnumOrderSourceModel)Enum.Parse(typeof(EnumOrderSourceModel), request.ModelName);

        string docCode;
        // Maps each supported model to the DocCode stored on the row. PurchaseOrder and
        // ServicePurchaseOrder share "PO", so the duplicate check below also compares ModelName to
        // keep them apart.
        switch (enumModel)
        {
            case EnumOrderSourceModel.PurchaseOrder:
                docCode = "PO";
                break;
            case EnumOrderSourceModel.PurchaseInvoice:
                docCode = "PI";
                break;
            case EnumOrderSourceModel.PurchaseReturn:
                docCode = "PR";
                break;
            case EnumOrderSourceModel.ServicePurchaseOrder:
                docCode = "PO";
                break;
            case EnumOrderSourceModel.SalesOrder:
                docCode = "SALESORDER";
                break;
            case EnumOrderSourceModel.SalesQuotation:
                docCode = "SALESQUOT";
                break;
            case EnumOrderSourceModel.InventoryAdjustment:
                docCode = "INVADJUST";
                break;
            case EnumOrderSourceModel.InventoryCycleCount:
                docCode = "INVCYCOUNT";
                break;
            case EnumOrderSourceModel.InventoryTransfer:
                docCode = "INVTRANS";
                break;
            case EnumOrderSourceModel.ConsumptionRequest:
                docCode = "CONSUMREQUEST";
                break;
            case EnumOrderSourceModel.ProductionOrder:
                docCode = "ProdOrdr";
                break;
            // Any enum member without a case, or an undefined numeric value, is rejected as a 400
            // with the message filed under the ModelName key.
            default:
                var message = $"Not Found ModelName({request.ModelName}) !";
                var exception = new ValidationException(message, StatusCodes.Status400BadRequest);
                exception.Errors = new Dictionary<string, string[]>
                {
                    { "ModelName", new[] { message } }
                };
                throw exception;
        }

        // Zero is accepted; only negative amounts are rejected.
        if (request.Amount < 0)
            throw new ValidationException($"Invalid Amount ({request.Amount})", StatusCodes.Status400BadRequest);

        // A non-empty request URL wins. When it is null or empty, the URL is looked up by enum
        // name: an empty Url with model PurchaseOrder uses the entry keyed "PurchaseOrder", and a
        // missing key ends in a 404.
        string url = request.Url ?? "";
        if (string.IsNullOrEmpty(request.Url) && !ApprovalMatrixHelper._ModelUrl.TryGetValue(enumModel.ToString(), out url))
            throw new NotFoundException($"The model '{enumModel}' is not defined", StatusCodes.Status404NotFound);

        // Rejects a second row with the same DocCode, ModelName and ApprovalDefinitionId, so one
        // model can still be linked to several different approval definitions.
        var exists = await _context.Set<ApprovalModels>()
            .Where(x => x.DocCode == docCode && x.ModelName == request.ModelName && x.ApprovalDefinitionId == request.ApprovalDefinitionId)
            .AnyAsync();
        if (exists)
            throw new ValidationException($"The model '{enumModel}' already exists with the same approval definition", StatusCodes.Status400BadRequest);

        // The module is the Purchase constant whatever the model, and null notes are stored as an
        // empty string.
        var entity = new ApprovalModels(CustomLibConstants.PurchaseModule, request.ModelName, docCode, request.ApprovalDefinitionId,
            request.Subject, request.Details, url, request.Amount, request.Notes ?? "", true);
        // The Id is assigned here, before saving, so the mapped result below already carries it.
        entity.Id = Guid.NewGuid();
        entity.IsEnabled = true;

        // AddAsync only starts tracking the entity; this handler makes no SaveChanges call, so the
        // row is written when the context's changes are saved.
        await _context.Set<ApprovalModels>().AddAsync(entity);

        return _mapper.Map<ApprovalMatrixResult>(entity);
    }
}

/// <summary>
/// Exposes the command as a POST under a tenant-scoped route, with the body validated before it
/// reaches the handler.
/// </summary>
[Route("api/{__tenant__}/x/AddApprovalMatrix/v1")]
[ModuleApiController(CustomLibConstants.ModuleName)]
public class AddApprovalMatrixEndpoint : ServiceControllerBase
{
    public AddApprovalMatrixEndpoint(ILogger<ServiceControllerBase> logger) : base(logger)
    {
    }

    /// <summary>
    /// Validation failures return 400 with the validator's errors copied into ModelState. Requests
    /// that pass still face the handler's own parsing, amount, URL and duplicate checks.
    /// </summary>
    [HttpPost]
    public async Task<IResult> Post(string __tenant__, [FromBody] AddApprovalMatrix request, CancellationToken cancellationToken)
    {
        // The validator is resolved per request; GetRequiredService throws if no
        // IValidator<AddApprovalMatrix> is registered.
        var validator = HttpContext.RequestServices.GetRequiredService<FluentValidation.IValidator<AddApprovalMatrix>>();
        var validResult = await validator.ValidateAsync(request, cancellationToken);
        if (!validResult.IsValid)
        {
            _logger.LogWarning("ValidResult Faild {Endpoint}, {ValidResult}", HttpContext.Request.Path, validResult);
            validResult.AddToModelState(ModelState);
            return Results.BadRequest(new ValidationProblemDetails(ModelState));
        }

        // Mediator dispatches to the command handler for AddApprovalMatrix, and exceptions thrown
        // there propagate out of this action.
        var result = await Mediator.Send(request, cancellationToken);
        return Results.Json(result);
    }
}
