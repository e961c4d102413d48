namespace CustomSharedLib.Constants;

/// <summary>
/// The HasApproval.StateId values, as constants for switch patterns; they equal the
/// CustomTransactionStatus names.
/// </summary>
public static class HasApprovalConst
{
    public const string StateId_Draft = "Draft";
    public const string StateId_Confirmed = "Confirmed";
    public const string StateId_UnderApproving = "Under Approving";
    public const string StateId_Approved = "Approved";
    public const string StateId_Rejected = "Rejected";
    public const string StateId_Cancelled = "Cancelled";
    public const string StateId_Closed = "Closed";
    public const string StateId_Released = "Released";
}
