// The host's MediatR commands for the sample order: what a service subclasses from the library's order templates,
// and the library's open generic handlers closed for the sample order.
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.CommonOrder.Features.ChangingStateCommonOrder.V1;
using CustomSharedLib.CommonOrder.Features.ChangingStateCommonOrder.V2;
using CustomSharedLib.CommonOrder.Features.GettingCommonOrder.V1;
using CustomSharedLib.CommonOrder.Features.SavingCommonOrder.V1;
using CustomSharedLib.Configurations;
using CustomSharedLib.Enums;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Dtos;
using MapsterMapper;
using MediatR;

namespace Host;

/// <summary>
/// The movement type is fixed to SO. The request and isAdd, which is true unless the caller passes
/// false, go to the library's save template unchanged.
/// </summary>
public record SaveSalesOrder(CommonEditOrderRequest req, bool isAdd = true)
    : SaveCommonOrderBase<SalesOrder, SalesOrderLine>(EnumOrderMovementTypes.SO, req, isAdd);

/// <summary>
/// Closes the library's save handler over the sample order types and this command. The logger's
/// category is the closed base handler, not this class.
/// </summary>
public class SaveSalesOrderHandler(IDbContext context, ILogger<SaveCommonOrderBaseHandler<SalesOrder, SalesOrderLine, SaveSalesOrder>> logger, IMapper mapper, IServiceProvider sp)
    : SaveCommonOrderBaseHandler<SalesOrder, SalesOrderLine, SaveSalesOrder>(context, logger, mapper, sp);

public record ChangeSalesOrderState : ChangeStateCommonOrderBase<SalesOrder, SalesOrderLine>
{
    /// <summary>
    /// Fixes the movement type to SO and the module to Sales, and passes the rest through. By
    /// default the change is sent for approval and is not released directly.
    /// </summary>
    public ChangeSalesOrderState(string id, string stateId, string text = null, Dictionary<string, string> specificFields = null, bool sendForApproval = true, bool canReleasedDirectly = false)
        : base(EnumOrderMovementTypes.SO, EnumOrderModule.Sales, id, stateId, text, specificFields, sendForApproval, canReleasedDirectly)
    {
    }
}

/// <summary>
/// Unlike the save handler, this takes the CustomSharedDbContext class itself. That class, not only
/// IDbContext, must therefore be resolvable from the container.
/// </summary>
public class ChangeSalesOrderStateHandler(CustomSharedDbContext context, ILogger<ChangeStateCommonOrderBaseHandler<SalesOrder, SalesOrderLine, ChangeSalesOrderState>> logger, IMapper mapper, IServiceProvider sp)
    : ChangeStateCommonOrderBaseHandler<SalesOrder, SalesOrderLine, ChangeSalesOrderState>(context, logger, mapper, sp);

public static class SampleOrderCommands
{
    /// <summary>
    /// Registers the library's open generic change-state and get handlers, closed over the sample
    /// order, so MediatR can find a handler for those two request types. A new instance is built on
    /// each resolution.
    /// </summary>
    public static IServiceCollection AddSampleOrderCommands(this IServiceCollection services)
    {
        // The handler type must implement the IRequestHandler named here, so a request or result
        // type that does not match fails at compile time.
        services.AddTransient<IRequestHandler<ChangStateCommonOrder<SalesOrder, SalesOrderLine>, CommonOrderResDtoMessage>, ChangeStateCommonOrderHandler<SalesOrder, SalesOrderLine>>();
        // Paged reads of the sample order come back as a CustomCommonQueryPageResult of
        // CommonOrderResult<SalesOrder>.
        services.AddTransient<IRequestHandler<GetCommonOrder<SalesOrder>, CustomCommonQueryPageResult<CommonOrderResult<SalesOrder>>>, GetCommonOrderHandler<SalesOrder>>();
        // Returns the same collection so registrations can be chained.
        return services;
    }
}
