namespace CustomSharedLib.ApprovalMatrixIntegration;

/// <summary>
/// Asks the workflow service to open an approval instance for a record; CustomLibEventMapper turns
/// it into RequestForApprovalInstanceCreatedIntegrationEvent.
/// </summary>
public record CreateRequestForApprovalInstanceDomainEvent(Guid Id, string ApprovalDefinitionId, string ModuleName, string ModelName,
    string RecordId, string Context, string Subject, string Details, string Url) : IDomainEvent
{
    public string Name { get; set; }
}
