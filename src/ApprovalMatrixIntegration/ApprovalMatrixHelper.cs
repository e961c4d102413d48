/*
 * Picks an approval-matrix row for an entity type's doc code and an order amount, fills in that
 * row's URL, subject and details templates, and produces a domain event that asks for an approval
 * instance. SendEvent loads the candidate rows into memory, matches them and dispatches the event
 * in one pass. GetEvent builds the event through database queries without sending it, and
 * SendEventV2 dispatches whatever GetEvent returns. ApproveRecord finds an order by its approval
 * instance id and moves it to a given state, optionally releasing it afterwards. _ModelUrl holds
 * page URL templates keyed by source-model name, using the same {{host}}, {{id}} and {{urlPart}}
 * placeholders that the lookup fills.
 */
using App.Grpc.Protobuf.CustomSharedLib.v1.DTO;
using BuildingBlocks.Core;
using BuildingBlocks.EFCore;
using BuildingBlocks.ServiceContracts.ExtensionsHelpers;
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using BuildingBlocks.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System.Reflection;
using CustomSharedLib.ApprovalMatrixIntegration.Models;
using CustomSharedLib.Configurations;
using CustomSharedLib.Enums;
using CustomSharedLib.Extensions;
using CustomSharedLib.CommonOrder;
using CustomSharedLib.OrdersHasApproval;
using CustomSharedLib.WarningIgnoreInfo.Contracts;
using CustomSharedLib.ApprovalMatrixIntegration.Features;

namespace CustomSharedLib.ApprovalMatrixIntegration;

/// <summary>
/// The constructor supplies the context, dispatcher and service provider. The warning-ignore and
/// tenant services are resolved from the provider on every call rather than injected.
/// </summary>
public record ApprovalMatrixHelper : IApprovalMatrixHelper
{
    private IDbContext _context { get; set; }
    private IEventDispatcher _eventDispatcher { get; set; }
    private IServiceProvider _sp { get; set; }

    public ApprovalMatrixHelper(IDbContext context, IEventDispatcher eventDispatcher, IServiceProvider serviceProvider)
    {
        _context = context;
        _eventDispatcher = eventDispatcher;
        _sp = serviceProvider;
    }

    public async Task SendEvent<TEntity>(TEntity entry, string recordId, string instanceId, string recordFullNo, double mcAmount, bool isReturnOrder = false, bool showWarning = true, string details = "", string urlPart = "", string approvalDefinitionId = null)
      where TEntity : class
    {
        // TEntity must carry DocCodeAttribute. Without it, GetCustomAttribute returns null and
        // reading Name throws.
        var docCode = typeof(TEntity).GetCustomAttribute<DocCodeAttribute>().Name;
        mcAmount = Math.Abs(mcAmount); // allow negative amount bt return order

        IWarningIgnoreService _warningIgnore = _sp.GetRequiredService<IWarningIgnoreService>();

        // The ToLower comparison means any model name containing "return", in any case, serves
        // only return orders, and every other row serves only normal orders. Sorting by ascending
        // Amount is what lets the first match below be the smallest threshold that covers the
        // amount.
        var modelsQuery = _context.Set<ApprovalModels>()
      .Where(f => f.DocCode == docCode && (isReturnOrder ? f.ModelName.ToLower().Contains("return") : !f.ModelName.ToLower().Contains("return")))
      .OrderBy(f => f.Amount);

        var allModels = await modelsQuery.ToListAsync();

        // With no rows for this doc code, nothing is sent. A warning is raised only when
        // showWarning is set.
        if (!allModels.Any())
        {
            if (showWarning)
                _warningIgnore.CanIgnoreWarning($"ApprovalMatrixHelper.SendEvent", new[] { docCode }, docCode,
                  $"Could not find any Approval matrix definition for this model");

            return;
        }

        // Thresholds 1000, 5000 and 20000 with an amount of 3200 select the 5000 row. An amount of
        // exactly 5000 also selects it. A given definition id selects its own row instead.
        var models = allModels.Where(f =>
          string.IsNullOrEmpty(approvalDefinitionId) ? f.Amount >= mcAmount : f.ApprovalDefinitionId == approvalDefinitionId).FirstOrDefault();

        // Thresholds 1000 and 5000 with an amount of 8000 match nothing and end here. A given
        // definition id that matches no row also throws here whenever any row has a positive
        // threshold.
        if (allModels.Where(f => f.Amount > 0).Any() && models == null)
            throw new BuildingBlocks.Exceptions.ValidationException(
              $"Could not find approprate Approval matrix definition for order Amount({mcAmount})");


        // This is reached with no match only when every threshold is zero or less. The lowest row
        // is then used whatever the amount, so a single row at 0 takes an amount of 8000.
        if (models == null)
            models = allModels.FirstOrDefault();

        if (models != null)
        {
            // This warning ignores showWarning. Whenever the call returns, the code goes on to
            // build the event from the row anyway.
            if (string.IsNullOrEmpty(models.ApprovalDefinitionId))
            {
                _warningIgnore.CanIgnoreWarning($"ApprovalMatrixHelper.SendEvent", new[] { docCode }, docCode,
                  $"Could not find any Approval matrix definition for this model !!");
            }

            var currentTenantAndUserProvider = _sp.GetRequiredService<ICurrentTenantAndUserProvider>();

            string host = CurrentTenantExtension.GetTenantHostDomain(_sp, currentTenantAndUserProvider);
            // With host h and record id 42, the template "{{host}}/sale/sales-order/edit/{{id}}"
            // becomes "h/sale/sales-order/edit/42". Unlike GetEvent, no scheme is added here.
            string url = models.Url.Replace("{{host}}", host).Replace("{{id}}", recordId).Replace("{{urlPart}}", urlPart);
            string subject = models.Subject.Replace("{{orderNo}}", recordFullNo);

            // Details passed by the caller take precedence over the row's text. Either way,
            // {{orderNo}} and {{url}} are then filled in.
            if (string.IsNullOrEmpty(details))
                details = models.Details;

            details = details.Replace("{{orderNo}}", recordFullNo).Replace("{{url}}", url);

            // recordId has to convert to a Guid, because a null from ToGuidOrNull makes .Value
            // throw. The entity is serialized wrapped under a property named v, and "Lordezo" is
            // removed from the module name.
            var domainEvent =
              new CreateRequestForApprovalInstanceDomainEvent(recordId.ToGuidOrNull().Value, models.ApprovalDefinitionId,
                models.ModuleName.Replace("Lordezo", ""), models.ModelName, instanceId, JsonConvert.SerializeObject(new
                { v = entry }), subject,
                details, url);

            await _eventDispatcher.SendAsync(domainEvent);
        }
        else
        {
            throw new BuildingBlocks.Exceptions.ValidationException(
              $"Could not find approprate Approval matrix definition for order Amount({mcAmount})");
        }
    }


    /// <summary>
    /// Returns false only when GetEvent returns null, which happens when no row exists for the doc
    /// code. Every other failure surfaces as an exception from GetEvent.
    /// </summary>
    public async Task<bool> SendEventV2<TEntity>(ApprovalTemplateDto entry, string instanceId, double mcAmount, string details = "", bool isReturnOrder = false, bool showWarning = true, string urlPart = "", string approvalDefinitionId = null)
      where TEntity : class
    {
        var domainEvent = await this.GetEvent<TEntity, ApprovalTemplateDto>(entry, instanceId, mcAmount, details, isReturnOrder, showWarning, urlPart, approvalDefinitionId);

        if (domainEvent != null)
        {
            await _eventDispatcher.SendAsync(domainEvent);
            return true;
        }

        return false;
    }


    /// <summary>
    /// Unlike SendEvent, this filters and sorts in the database. It also writes the final URL back
    /// into entry, so the caller's object is changed.
    /// </summary>
    public async Task<CreateRequestForApprovalInstanceDomainEvent> GetEvent<TEntity, TApprovalTemplate>(TApprovalTemplate entry, string instanceId, double mcAmount, string details = "", bool isReturnOrder = false, bool showWarning = true, string urlPart = "", string approvalDefinitionId = null)
      where TEntity : class
      where TApprovalTemplate : ApprovalTemplateDto
    {
        var docCode = typeof(TEntity).GetCustomAttribute<DocCodeAttribute>().Name;
        mcAmount = Math.Abs(mcAmount); // allow negative amount bt return order

        IWarningIgnoreService _warningIgnore = _sp.GetRequiredService<IWarningIgnoreService>();

        var modelsQuery = _context.Set<ApprovalModels>()
          .Where(f => f.DocCode == docCode);

        // This test uses the doc code alone, before any return or definition-id filter. Rows that
        // are all excluded later therefore lead to the exception at the end, not to a null result.
        if (!await modelsQuery.AnyAsync())
        {
            if (showWarning)
                _warningIgnore.CanIgnoreWarning($"ApprovalMatrixHelper.SendEvent", new[] { docCode }, docCode,
                  $"Could not find any Approval matrix definition for this model");

            return null;
        }

        // records could have more than approval definition so use this where you need to use specific one
        var models = await modelsQuery.FirstOrDefaultAsync();
        // A given definition id picks its row among all rows for the doc code, ignoring both the
        // amount and the return flag.
        if (!string.IsNullOrEmpty(approvalDefinitionId))
        {
            models = await modelsQuery.Where(f =>
              f.ApprovalDefinitionId == approvalDefinitionId).FirstOrDefaultAsync();
        }
        else
        {
            // Reassigning modelsQuery makes the fallback below read from this filtered, sorted
            // query. Rows without a definition id are excluded in this path.
            modelsQuery = modelsQuery.Where(f => (isReturnOrder ? f.ModelName.ToLower().Contains("return") : !f.ModelName.ToLower().Contains("return")) && !string.IsNullOrEmpty(f.ApprovalDefinitionId))
              .OrderBy(f => f.Amount);



            models = modelsQuery.Where(f =>
              f.Amount >= mcAmount).FirstOrDefault();
        }


        // No row covered the amount: the lowest-threshold row is taken only when every threshold
        // is zero or less; a positive amount above a positive threshold is refused below. After an
        // unmatched definition id, modelsQuery is still filtered only by doc code, so the first
        // row for it is used.
        if (models == null)
        {
            // After Math.Abs the amount is never negative, so this branch only handles an amount
            // of zero, where every remaining threshold lies below zero.
            if (mcAmount <= 0)
                models = modelsQuery.FirstOrDefault();
            else
            {
                // Thresholds 1000 and 5000 with an amount of 8000 fail this test. models stays
                // null, and the else branch at the end warns and throws.
                if (!string.IsNullOrEmpty(approvalDefinitionId) || !modelsQuery.Any(f => f.Amount > 0))
                    models = modelsQuery.FirstOrDefault();
            }
        }

        if (models != null)
        {
            // An empty or null details argument falls back to the row's text. If that is null too,
            // the exception below follows.
            if (string.IsNullOrEmpty(details))
                details = models.Details;

            var currentTenantAndUserProvider = _sp.GetRequiredService<ICurrentTenantAndUserProvider>();

            string host = CurrentTenantExtension.GetTenantHostDomain(_sp, currentTenantAndUserProvider);
            var options = currentTenantAndUserProvider.GetHttpContextAccessor();
            // The scheme follows the current request: https for an https request, otherwise (also
            // outside a request) http.
            string httpPart = options?.HttpContext != null && options.HttpContext.Request.IsHttps ? "https" : "http";

            string url = models.Url.Replace("{{host}}", host)
              .Replace("{{id}}", entry.Id)
              .Replace("{{urlPart}}", urlPart);

            string subject = models.Subject.Replace("{{orderNo}}", entry.OrderNo);

            if (!url.StartsWith("http"))
                url = httpPart + "://" + url;

            // Url is set before serialization, so the event payload carries the finished link.
            entry.Url = url;

            details = details?.Replace("{{orderNo}}", entry.OrderNo).Replace("{{url}}", url);

            // A null details value skips the replacements above and ends in this exception instead
            // of producing an event without text.
            if (details != null)
                return new CreateRequestForApprovalInstanceDomainEvent(entry.Id.ToGuidOrNull().Value, models.ApprovalDefinitionId,
                  models.ModuleName.Replace("Lordezo", ""), models.ModelName, instanceId, JsonConvert.SerializeObject(new
                  { v = entry }), subject,
                  details, url);
            else
                throw new BuildingBlocks.Exceptions.ValidationException(
                  $"There is no details to send approval notification");
        }
        else
        {
            // The warning depends on showWarning, but the exception is thrown either way, so a
            // missing row for the amount is never silently skipped.
            if (showWarning)
                _warningIgnore.CanIgnoreWarning($"ApprovalMatrixHelper.SendEvent2", new[] { docCode }, docCode,
                  $"Could not find any Approval matrix definition for this model with appropriate amount");

            throw new BuildingBlocks.Exceptions.ValidationException(
              $"Could not find approprate Approval matrix definition for order Amount({mcAmount}), you should configure appropriate Approval Definition for this type of orders");
        }
    }


    /// <summary>
    /// This will set All order items as Approved/Rejected, and can release all
    /// </summary>
    /// <param name="stateId"> "Approved",  "Released" ,  "Rejected"</param>
    /// <param name="thenReleaseOrder">take stateId Approved, then `Approval order than selected stateId</param>
    public async Task ApproveRecord<TEntity, TItem>(EnumOrderModule orderModule, EnumOrderMovementTypes orderMovementTypes,
      string stateId, string instanceId, bool thenReleaseOrder = false, Dictionary<string, string> eventExtraFields = null)
      where TEntity : OrderWithAmountHeaderBase where TItem : OrderLineWithAmountBase
    {
        // The gRPC order handler for this entity and line type performs the actual state changes.
        var service = _sp.GetRequiredService<ICommonOrderGrpcServerHandling<TEntity, TItem>>();

        // The stored id is lower-cased before comparison, but instanceId is used as given, so it
        // must already be lower case to match. A null stored id compares as an empty string.
        var entry = await _context.Set<TEntity>().Where(f =>
          (f.ApprovalInstanceId ?? "").ToLower().Equals(instanceId)).FirstOrDefaultAsync();

        // An order that is not found, or whose SentToApprove is not true, is left unchanged
        // without any error.
        if (entry != null && entry.SentToApprove == true)
        {
            // Movement type and module are set on the resolved handler before both ChangeState
            // calls below.
            service.OrderMovementType = orderMovementTypes;
            service.OrderModule = orderModule;

            var changeStateRes = await service.ChangeState(new CommonChangeOrderStateRequest()
            {
                Id = entry.Id.ToString(),
                StateId = stateId,
                OtherText = ""
            });

            // The release runs only when the requested state is Approved, the first change reports
            // success in Item2, and thenReleaseOrder is set.
            if (stateId == CustomTransactionStatus.Approved.ToString() && changeStateRes.Item2 &&
              thenReleaseOrder)
            {
                // eventExtraFields and the extra flags are passed only to this release call, never
                // to the first state change.
                await service.ChangeState(new CommonChangeOrderStateRequest()
                {
                    Id = entry.Id.ToString(),
                    StateId = CustomTransactionStatus.Released.ToString(),
                    OtherText = "",
                }, null, true, false, eventExtraFields);
            }
        }
    }

    /// <summary>
    /// Keys are enum names from ToString, so each name may appear only once. A repeated key would
    /// make the collection initializer's Add throw when the type is first initialized. The
    /// dictionary is static and shared by all instances.
    /// </summary>
    public static readonly Dictionary<string, string> _ModelUrl = new()
  {
    {EnumOrderSourceModel.PurchaseRequest.ToString(), "{{host}}/purchase/requisitions/edit/{{id}}"},
    {EnumOrderSourceModel.PurchaseRFQ.ToString(), "{{host}}/purchase/inquiries/edit/{{id}}"},
    {EnumOrderSourceModel.Invoice.ToString(), "{{host}}/purchase/orders/edit/{{id}}"},
    {EnumOrderSourceModel.DemandReturn.ToString(),"{{host}}/purchase/orders/edit/{{id}}?orderType=return"},

    {EnumOrderSourceModel.SaleQuotation.ToString(),"{{host}}/sale/sales-quotation/edit/{{id}}" },
    {EnumOrderSourceModel.SaleOrder.ToString(),"{{host}}/sale/sales-order/edit/{{id}}" },
    {EnumOrderSourceModel.SalesReturn.ToString(),"{{host}}/sale/sales-order/edit/{{id}}?orderType=return" },

    {EnumOrderSourceModel.StockAdjustment.ToString(),"{{host}}/warehouse/adjustments/edit/{{id}}"},
    {EnumOrderSourceModel.StockCycleCount.ToString(),"{{host}}/warehouse/cycle-counting/edit/{{id}}"},
    {EnumOrderSourceModel.StockTransferRequest.ToString(),"{{host}}/warehouse/warehouse-transfer/edit/{{id}}" },
    {EnumOrderSourceModel.ConsumableRequest.ToString(),"{{host}}/warehouse/consumable-request/edit/{{id}}" },

    {EnumOrderSourceModel.ProductionOrder.ToString(),"{{host}}/manufacturing/production-order/edit/{{id}}"},

    {EnumOrderSourceModel.SalesFinalInvoice.ToString(),"{{host}}/receivable/sales-invoice/edit/{{id}}"},
    {EnumOrderSourceModel.CreditNote.ToString(),"{{host}}/receivable/credit-note/edit/{{id}}"},
    {EnumOrderSourceModel.ShippingReceipt.ToString(),"{{host}}/warehouse/purchase-receipts/show/{{urlPart}}/edit/{{id}}"},
    {EnumOrderSourceModel.TransferReceipt.ToString(),"{{host}}/warehouse/transfer-receipt/edit/{{id}}"},

    // The names AddApprovalMatrix's switch uses, on the pages of their counterparts above.
    {EnumOrderSourceModel.PurchaseOrder.ToString(), "{{host}}/purchase/orders/edit/{{id}}"},
    {EnumOrderSourceModel.ServicePurchaseOrder.ToString(), "{{host}}/purchase/orders/edit/{{id}}"},
    {EnumOrderSourceModel.PurchaseInvoice.ToString(), "{{host}}/purchase/orders/edit/{{id}}"},
    {EnumOrderSourceModel.PurchaseReturn.ToString(),"{{host}}/purchase/orders/edit/{{id}}?orderType=return"},
    {EnumOrderSourceModel.SalesQuotation.ToString(),"{{host}}/sale/sales-quotation/edit/{{id}}" },
    {EnumOrderSourceModel.SalesOrder.ToString(),"{{host}}/sale/sales-order/edit/{{id}}" },
    {EnumOrderSourceModel.InventoryAdjustment.ToString(),"{{host}}/warehouse/adjustments/edit/{{id}}"},
    {EnumOrderSourceModel.InventoryCycleCount.ToString(),"{{host}}/warehouse/cycle-counting/edit/{{id}}"},
    {EnumOrderSourceModel.InventoryTransfer.ToString(),"{{host}}/warehouse/warehouse-transfer/edit/{{id}}" },
    {EnumOrderSourceModel.ConsumptionRequest.ToString(),"{{host}}/warehouse/consumable-request/edit/{{id}}" },
  };
}
