/*
 * Changes an order's state and reacts to the new state, committing everything in one save at the
 * end. The shared gRPC handling changes the state without saving, and module settings are then
 * validated for the order. If the order is being released and a party-code callback is supplied,
 * the tracked order is marked pending receipt or delivery and a stock-processing event is
 * dispatched. If the order ended under approval, a plain-text approval mail is built and passed to
 * the approval matrix helper with the base-currency total.
 */
using System.Text;
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.Core;
using BuildingBlocks.Core.CQRS;
using CustomSharedLib.ApprovalMatrixIntegration;
using CustomSharedLib.ModuleParameterInfo.Contracts;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.OrdersHasApproval.Models;
using Ardalis.GuardClauses;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using BuildingBlocks.ServiceContracts.IntegrationEvents.LordezoWarehouse;
using CustomSharedLib.Extensions;
using Humanizer;
using MapsterMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BuildingBlocks.EFCore;

namespace CustomSharedLib.CommonOrder.Features.ChangingStateCommonOrder.V1;

/// <summary>
/// Generic over any header and line type pair, so one handler serves every order type that derives
/// from the amount bases.
/// </summary>
public class ChangeStateCommonOrderHandler<TOrder, TOrderItem>(
    IDbContext context,
    ILogger<ChangeStateCommonOrderHandler<TOrder, TOrderItem>> logger,
    IMapper mapper,
    IModuleParameterService settingValidating,
    ICommonOrderGrpcServerHandling<TOrder, TOrderItem> handleBase,
    IEventDispatcher dispatcher,
    IApprovalMatrixHelper approvalMatrixHelper,
    ICommonOrder commonOrdr,
    IModuleSettingsValidator moduleSettingsValidator)
    : ICommandHandler<ChangStateCommonOrder<TOrder, TOrderItem>, CommonOrderResDtoMessage>
    where TOrder : OrderWithAmountHeaderBase
    where TOrderItem : OrderLineWithAmountBase

{
    public async Task<CommonOrderResDtoMessage> Handle(ChangStateCommonOrder<TOrder, TOrderItem> request, CancellationToken cancellationToken)
    {
        Guard.Against.Null(request);

        // True when the requested state is Released; it gates the stock branch below.
        var isReleasing = request.CommonReq.StateId.Equals2(CustomTransactionStatus.Released.ToString());

        // Item2 gates both branches below and Item3 carries the data mapped into the stock event,
        // built for the request's order type. Nothing is saved before the settings check.
        handleBase.OrderMovementType = request.orderType;
        // With saveChanges false, the state change stays in the context until the single save at
        // the end of Handle.
        var result = await handleBase.ChangeState(request.CommonReq, saveChanges: false);

        // Runs after the state change but before anything is persisted.
        await moduleSettingsValidator.ValidateAsync<TOrder>(
            EnumOperationType.Create,
            result.Item1.Data.Id.ToGuidOrNull()!.Value!,
            context,
            settingValidating);
        
        // Set only inside the stock branch when Item3 is present; it later decides whether the
        // mail gets a party line.
        string? PartyCode = null;
        
        
        // All three must hold: a callback exists, the state change succeeded, and the requested
        // state is Released.
        if(request.PartyGetCodeFromEvent is not null && result.Item2 && isReleasing)
        {
            var order = await context.Set<TOrder>().Where(f => f.Id == result.Item1.Data.Id.ToGuidOrNull()).FirstOrDefaultAsync();
            if (order != null)
                order.State = $"Pending {(order.IsReturnOrder == true ? "Receipt" : "Delivery")}";

            CreateOrderToProcessStockDomainEvent? createOrderToProcessStockDomainEvent = new CreateOrderToProcessStockDomainEvent();
            
            // With no Item3 the default event is discarded and nothing is dispatched.
            if(result.Item3 != null)
            {
                createOrderToProcessStockDomainEvent = mapper.Map<CreateOrderToProcessStockDomainEvent>(result.Item3);
                // The callback receives the party id and the mapped event, and its result is
                // stored on both the event and the local used by the mail.
                createOrderToProcessStockDomainEvent.PartyCode = PartyCode = await request.PartyGetCodeFromEvent(createOrderToProcessStockDomainEvent.PartyId, createOrderToProcessStockDomainEvent);
                await dispatcher.SendAsync(createOrderToProcessStockDomainEvent);

            }
        }
        
        // Tests the state returned in the response, not the requested state.
        if(result.Item2 && result.Item1.Data.StateId.Equals2(CustomTransactionStatus.UnderApproving.ToString()))
        {
            // Total converted by exchange rate, e.g. 1000 at rate 4 gives 250; an unset rate counts as 1.
            var totalAmountInBaseCurrency = (result.Item1.Data.AmountDetails.TotalAmount ?? 0) / (result.Item1.Data.AmountDetails.ExchangeRate ?? 1);

            // Build email body
            var mailBody = new StringBuilder();
            mailBody.AppendLine("Dear User:");
            mailBody.AppendLine("");
            mailBody.AppendLine($"The below {typeof(TOrder).Name.Humanize()} workflow is pending for your approval.");
            mailBody.AppendLine($"Order No    : {result.Item1.Data.FullNo}");
            mailBody.AppendLine($"Order Type  : {(result.Item1.Data.ReturnDetails.IsReturnOrder == true ? "Return" : "Normal")}");
            mailBody.AppendLine($"Requester   : {result.Item1.Data.RepresintativeId} " + "");
            mailBody.AppendLine($"Local Amount: {totalAmountInBaseCurrency} " + "");
            if(PartyCode != null)
                mailBody.AppendLine($"{(typeof(TOrder).Namespace.ToLower().Contains("sales") ? "Customer" : (typeof(TOrder).Namespace.ToLower().Contains("purchase") ? "Supplier" : "Party Code") )}    : {PartyCode}");
            mailBody.AppendLine("");
            mailBody.AppendLine("");
            mailBody.AppendLine("Pls. click below link to approve/reject this request");
            mailBody.AppendLine("{{url}}");
            mailBody.AppendLine("");
            mailBody.AppendLine("Regards");
            mailBody.AppendLine("Contoso WF");
            mailBody.AppendLine("This is an automated mail generated by the Contoso WF system. Please do not reply.");
            
            
            // Reloads the order entity; the approval event is sent only if it is found.
            var order = await context.Set<TOrder>().Where(f => f.Id == result.Item1.Data.Id.ToGuidOrNull()!.Value).FirstOrDefaultAsync();
            if(order is not null)
                await approvalMatrixHelper.SendEvent(order, result.Item1.Data.Id.ToString(), result.Item1.Data.ApprovalInstanceId, result.Item1.Data.FullNo, totalAmountInBaseCurrency, result.Item1.Data.IsReturnOrder ?? false, true, mailBody.ToString(), "");
        }

        // One save commits the state change, any pending state text, and other tracked changes
        // together.
        await commonOrdr.SaveChangesAsync();

        return result.Item1;
    }
}
