/*
 * Names approval states, with Draft as 0, the default value.
 */
namespace CustomSharedLib.Extensions;
public enum EnumApprovalStates
{
    Draft,
    Confirmed,
    UnderApproving,
    Approved,
    Cancelled,
    Rejected,
    Closed,
    Released
}
