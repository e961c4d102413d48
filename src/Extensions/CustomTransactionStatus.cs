/*
 * A fixed set of eight transaction statuses, each pairing an EnumApprovalStates value with a
 * display name and a description. The constructor and all setters are private, so the static
 * fields are the only instances, and == compares them by reference. NotMapped keeps EF Core from
 * treating the class as an entity. getStateByName turns a name back into one of the shared
 * instances.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CustomSharedLib.Extensions;

[NotMapped]
public class CustomTransactionStatus
{
    /// <summary>
    /// Each instance's Name is what ToString returns and what getStateByName accepts back, so every
    /// one of the eight round-trips by name.
    /// </summary>
    public static readonly CustomTransactionStatus Draft = new(

        state: EnumApprovalStates.Draft,
        name: "Draft",
        description: "The record is in draft state."
        );

    public static readonly CustomTransactionStatus Confirmed = new(
        state: EnumApprovalStates.Confirmed,
        name: "Confirmed",
        description: "The record has been confirmed."
        );
    public static readonly CustomTransactionStatus UnderApproving = new(
        state: EnumApprovalStates.UnderApproving,
        name: "Under Approving",
        description: "The record is being reviewed for approval."
        );
    public static readonly CustomTransactionStatus Approved = new(
        state: EnumApprovalStates.Approved,
        name: "Approved",
        description: "The record has been approved."
        );
    public static readonly CustomTransactionStatus Cancelled = new(
        state: EnumApprovalStates.Cancelled,
        name: "Cancelled",
        description: "The record has been cancelled."
        );
    public static readonly CustomTransactionStatus Rejected = new(
        state: EnumApprovalStates.Rejected,
        name: "Rejected",
        description: "The record has been rejected."
        );
    public static readonly CustomTransactionStatus Closed = new(
        state: EnumApprovalStates.Closed,
        name: "Closed",
        description: "The record has been closed."
        );
    public static readonly CustomTransactionStatus Released = new(
        state: EnumApprovalStates.Released,
        name: "Released",
        description: "The record has been released."
        );

    public EnumApprovalStates State { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Description { get; private set; }

    private CustomTransactionStatus(EnumApprovalStates state, string name, string? description)
    {
        Name = name;
        Description = description;
        State = state;
    }

    public override string? ToString() => Name;

    /// <summary>
    /// Matching ignores case, outer whitespace and inner spaces, so "Under Approving",
    /// "underApproving" and " UNDER APPROVING " all return UnderApproving. A name outside the eight
    /// throws NotImplementedException. A null name throws before the switch, because ToLower is
    /// called on it.
    /// </summary>
    public static CustomTransactionStatus getStateByName(string name)
    {
        return (name.ToLower().Trim().Replace(" ","")) switch
        {

            "draft" => CustomTransactionStatus.Draft,
            "confirmed" => CustomTransactionStatus.Confirmed,
            "underapproving" => CustomTransactionStatus.UnderApproving,
            "approved" => CustomTransactionStatus.Approved,
            "cancelled" => CustomTransactionStatus.Cancelled,
            "rejected" => CustomTransactionStatus.Rejected,
            "closed" => CustomTransactionStatus.Closed,
            "released" => CustomTransactionStatus.Released,
            _ => throw new NotImplementedException("Invalid state")

        };
    }
}
