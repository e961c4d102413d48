using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Exceptions;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.GettingPageApprovalMatrix.V1;

public partial class GetPageApprovalMatrixHandler(IDbContext context, ILogger<GetPageApprovalMatrixHandler> logger, IMapper mapper)
    : IQueryHandler<GetPageApprovalMatrix, GetPageApprovalMatrixResult>
{

}
