using CustomSharedLib;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Dtos;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations;
using BuildingBlocks.ServiceContracts.IntegrationEvents.LordezoWarehouse;
using Mapster;

namespace DynamicFieldsInfo.Mappers;

public partial class CommonOrderMapping : IRegister
{
    public void Register(TypeAdapterConfig config)
    {
        // Any order header mapped to an order result: the amount, return and recurrence details
        // come from the flat columns of the header.
        config.When((src, dest, mapType) => typeof(OrderWithAmountHeaderBase).IsAssignableFrom(src) && IsGenericOf(dest, typeof(CustomSharedOrderHeaderWithAmountResult<>)))
            .Map(nameof(CustomSharedOrderHeaderWithAmountResult<OrderWithAmountHeaderBase>.AmountDetails), (OrderWithAmountHeaderBase s) => s.Adapt<CustomSharedOrderAmountResult>())
            .Map(nameof(CustomSharedOrderHeaderWithAmountResult<OrderWithAmountHeaderBase>.ReturnDetails), (OrderWithAmountHeaderBase s) => s.Adapt<CustomSharedOrderReturnResult>())
            .Map(nameof(CustomSharedOrderHeaderWithAmountResult<OrderWithAmountHeaderBase>.RecursionDetails), (OrderWithAmountHeaderBase s) => s.Adapt<CustomSharedOrderRecurrsionResult>())
            .Map(nameof(CustomSharedOrderHeaderWithAmountResult<OrderWithAmountHeaderBase>.SpecificFields), (OrderWithAmountHeaderBase s) => SpecificFieldValues(s));

        // Any order line mapped to a line result: the amount details come from the flat columns of the line.
        config.When((src, dest, mapType) => typeof(OrderLineWithAmountBase).IsAssignableFrom(src) && typeof(CustomSharedOrderLineWithAmountResult).IsAssignableFrom(dest))
            .Map(nameof(CustomSharedOrderLineWithAmountResult.AmountDetails), (OrderLineWithAmountBase s) => s.Adapt<CustomSharedOrderLineAmountResult>());

        // An empty custom-field map in a request means none were sent, so an edit keeps the stored ones.
        config.NewConfig<EditOrderHeaderRequest, CustomSharedEditOrderDtoV2>()
            .Map(d => d.CustomFields, s => s.CustomFields.Count > 0 ? s.CustomFields : null);
        config.NewConfig<EditOrderItemRequest, CustomSharedEditOrderItemDto>()
            .Map(d => d.CustomFields, s => s.CustomFields.Count > 0 ? s.CustomFields : null);

        // The lines carried by the order events.
        config.NewConfig<CommonOrderLineResponse, OrderOperationItemIntegrationDto>()
            .Map(d => d.OrderItemId, s => s.Id)
            .Map(d => d.Price, s => s.AmountDetails.Price);
        config.NewConfig<CustomSharedOrderLineWithAmountResult, OrderOperationItemIntegrationDto>()
            .Map(d => d.OrderItemId, s => s.Id)
            .Map(d => d.Price, s => (double?)s.AmountDetails.Price);
        config.NewConfig<CustomSharedOrderLineWithAmountResult, OrderToProcessItemIntegrationDto>()
            .Map(d => d.SourceOrderItemId, s => s.Id);
    }

    private static readonly System.Reflection.MethodInfo DeclaredPropertiesValues =
        typeof(CustomSharedLibExtensions).GetMethod(nameof(CustomSharedLibExtensions.GetDeclaredPropertiesValues))!;

    // The specific-field values declared on the order's own type.
    private static Dictionary<string, string> SpecificFieldValues(OrderWithAmountHeaderBase order)
        => (Dictionary<string, string>)DeclaredPropertiesValues.MakeGenericMethod(order.GetType()).Invoke(null, new object[] { order });

    private static bool IsGenericOf(Type type, Type openGeneric)
    {
        for (var t = type; t != null; t = t.BaseType)
            if (t.IsGenericType && t.GetGenericTypeDefinition() == openGeneric) return true;
        return false;
    }
}
