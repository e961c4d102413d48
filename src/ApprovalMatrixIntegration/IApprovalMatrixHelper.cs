/*
 * Contract for sending approval-request events for records and for applying an approval state to
 * an order. SendEvent and SendEventV2 take the record and its amount; SendEventV2 returns a bool.
 * GetEvent returns a CreateRequestForApprovalInstanceDomainEvent built from an
 * ApprovalTemplateDto-derived entry.
 */
using BuildingBlocks.ServiceContracts.IntegrationEvents.Configurations.Enums;
using CustomSharedLib.ApprovalMatrixIntegration.Features;
using CustomSharedLib.Enums;
using CustomSharedLib.OrdersHasApproval;

namespace CustomSharedLib.ApprovalMatrixIntegration;

public interface IApprovalMatrixHelper
{
    #region initiating approval process
    /// <summary>
    /// Optional parameters default to a non-return send that shows warnings, with empty details and
    /// URL part and a null approval definition id.
    /// </summary>
    Task SendEvent<TEntity>(TEntity entry, string recordId, string instanceId, string recordFullNo, double mcAmount, bool isReturnOrder = false, bool showWarning = true, string details = "", string urlPart = "", string approvalDefinitionId = null) where TEntity : class;
    Task<bool> SendEventV2<TEntity>(
     ApprovalTemplateDto entry,
     string instanceId,
     double mcAmount,
     string details = "",
     bool isReturnOrder = false,
     bool showWarning = true,
     string urlPart = "",
     string approvalDefinitionId = null) where TEntity : class;
    Task<CreateRequestForApprovalInstanceDomainEvent> GetEvent<TEntity, TApprovalTemplate>(
        TApprovalTemplate entry,
        string instanceId,
        double mcAmount,
        string details = "",
        bool isReturnOrder = false,
        bool showWarning = true,
        string urlPart = "", string approvalDefinitionId = null) where TEntity : class where TApprovalTemplate : ApprovalTemplateDto;

    #endregion

    /// <summary>
    /// Limited to order header and line types that carry amounts; thenReleaseOrder defaults to
    /// false and eventExtraFields to null.
    /// </summary>
    Task ApproveRecord<TEntity, TItem>(
        EnumOrderModule orderModule, EnumOrderMovementTypes orderMovementTypes,
        string stateId, string instanceId, bool thenReleaseOrder = false, Dictionary<string, string> eventExtraFields = null)
        where TEntity : OrderWithAmountHeaderBase where TItem : OrderLineWithAmountBase;
}
