/*
 * Loads every approval record that matches the request's optional filters, in the requested order,
 * and maps each one to a result item. The query is built on the EF Core set and runs in one
 * database round trip.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.CQRS;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.ModuleContract;
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using FluentValidation;
using Google.Protobuf.Collections;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using BuildingBlocks.ServiceContracts.EfHelpers;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingAllApprovalMatrix.V1;

public class GetAllApprovalMatrixHandler : IQueryHandler<GetAllApprovalMatrix, GetAllApprovalMatrixResult>
{
    private readonly IMapper _mapper;
    private readonly IDbContext _context;
    private readonly ILogger<GetAllApprovalMatrixHandler> _logger;

    public GetAllApprovalMatrixHandler
    (
          IDbContext context
        , ILogger<GetAllApprovalMatrixHandler> logger
        , IMapper mapper
    )
    {
        _context = context;
        _logger = logger;
        _mapper = mapper;
    }

    public async Task<GetAllApprovalMatrixResult> Handle(GetAllApprovalMatrix request, CancellationToken cancellationToken)
    {
        // The whole request object is logged before the null guard runs.
        _logger.LogInformation("QueryHandler {Query}, Request {Request}", nameof(GetAllApprovalMatrix), request);

        Guard.Against.Null(request, nameof(request));

        // The steps run in order: FiltersV3, then the keyed filters, then ordering. A null grpcReq
        // passes null FiltersV3, while the other two fall back to empty MapFields. No paging is
        // applied, so all matching rows are loaded.
        var approvalModels = await _context.Set<ApprovalModels>()
            .ApplyFilters(request?.grpcReq?.FiltersV3)
            .ApplyFilters<ApprovalModels, Guid>(request?.grpcReq?.Filters ?? new MapField<string, CommonPropFilterItemDto>(), _logger)
            .ApplyOrders<ApprovalModels, Guid>(request?.grpcReq?.Orders ?? new MapField<string, CommonPropOrderValue>(), _logger)
            .ToListAsync();

        // The mapping runs in memory after the query, giving one result item per loaded entity.
        return new GetAllApprovalMatrixResult(approvalModels.Select(f =>
        {
            return _mapper.Map<ApprovalMatrixResult>(f);
        }).ToList());
    }
}
