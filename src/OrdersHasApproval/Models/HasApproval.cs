/*
 * Holds the approval lifecycle flags and dates shared by order records, and derives from them a
 * status name and the actions allowed. Every reader treats a null flag as false, and each flag
 * field starts at false, so a new instance reads as Draft. StateId walks the flags in a fixed
 * order of precedence, and DisplayedState prefers an explicitly stored State over that derived
 * value. CanCancel, CanClose and CanUnApprove combine the same flags into permission checks, and
 * CanUnApprove also needs a permission set separately through its setter.
 */
using CustomSharedLib.Configurations;
using CustomSharedLib.Enums;
using CustomSharedLib.Extensions;
using CustomSharedLib.OrdersHasApproval.Dtos;
using BuildingBlocks.ServiceContracts.IntegrationEvents.CustomSharedLib.Abstractions;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CustomSharedLib.OrdersHasApproval.Models;

public record HasApproval : CustomParentModel, IAbstractionOrderHasApproval
{
    #region HasApproval state Management

    private string? state = null;
    /// <summary>
    /// Explicit state text; when it is set, DisplayedState shows it instead of the value derived in
    /// StateId.
    /// </summary>
    [MaxLength(100)]
    public virtual string? State
    {
        get => state ?? null;
        set => state = value;
    }

    /// <summary>
    /// Not persisted; shows the stored State when one is present and otherwise falls back to the
    /// status computed from the flags.
    /// </summary>
    [NotMapped]
    [MaxLength(100)]
    public string? DisplayedState => this.State ?? this.StateId;

    [MaxLength(100)]
    [CustomModelField(EnumDataTypes.Text
            , null
            , "False"
            , null
            , null
            , "True"
            , "True"
            , true
            )]
    public string? StateId
    {
        get
        {
            // The branches are tested top-down and the first match wins, so states checked earlier
            // outrank later ones. With IsApproved and IsReleased both true the result is Released,
            // and with IsClosed true it is Closed whatever else is set.
            string? _StateId;
            if (IsClosed ?? false)
            {
                _StateId = CustomTransactionStatus.Closed.ToString()!;
            }
            else if (IsReleased ?? false)
            {
                _StateId = CustomTransactionStatus.Released.ToString()!;
            }
            else if (IsCancelled ?? false)
            {
                _StateId = CustomTransactionStatus.Cancelled.ToString()!;
            }
            else if (IsApproved ?? false)
            {
                _StateId = CustomTransactionStatus.Approved.ToString()!;
            }
            else if (IsRejected ?? false)
            {
                _StateId = CustomTransactionStatus.Rejected.ToString()!;
            }
            else if (!(IsApproved ?? false) && (SentToApprove ?? false))
            {
                // Reached only when the order is not closed, released, cancelled, approved or
                // rejected. A rejected order that still has SentToApprove true therefore reads
                // Rejected, not UnderApproving.
                _StateId = CustomTransactionStatus.UnderApproving.ToString()!;
            }
            else if (!(IsApproved ?? false) && !(SentToApprove ?? false) && (IsConfirmed ?? false))
            {
                _StateId = CustomTransactionStatus.Confirmed.ToString()!;
            }
            else if (!(IsApproved ?? false) && (IsRejected ?? false))
            {
                _StateId = CustomTransactionStatus.Rejected.ToString()!;
            }
            else if (!(IsApproved ?? false) && !(SentToApprove ?? false) && !(IsConfirmed ?? false) && !(IsClosed ?? false) && !(IsCancelled ?? false) && !(IsRejected ?? false))
            {
                // Matches when no flag is set, which is how a newly created instance starts
                // because every flag field defaults to false.
                _StateId = CustomTransactionStatus.Draft.ToString()!;
            }
            else
            {
                _StateId = this.State ?? "UNKNOWN";
            }

            return _StateId;
        }
        set
        {
            if (IsClosed ?? false)
            {
                value = CustomTransactionStatus.Closed.ToString()!;
            }
            else if (IsReleased ?? false)
            {
                value = CustomTransactionStatus.Released.ToString()!;
            }
            else if (IsCancelled ?? false)
            {
                value = CustomTransactionStatus.Cancelled.ToString()!;
            }
            else if (IsApproved ?? false)
            {
                value = CustomTransactionStatus.Approved.ToString()!;
            }
            else if (!(IsApproved ?? false) && (SentToApprove ?? false))
            {
                value = CustomTransactionStatus.UnderApproving.ToString()!;
            }
            else if (!(IsApproved ?? false) && !(SentToApprove ?? false) && (IsConfirmed ?? false))
            {
                value = CustomTransactionStatus.Confirmed.ToString()!;
            }
            else if (!(IsApproved ?? false) && (IsRejected ?? false))
            {
                value = CustomTransactionStatus.Rejected.ToString()!;
            }
            else if (!(IsApproved ?? false) && !(SentToApprove ?? false) && !(IsConfirmed ?? false) && !(IsClosed ?? false) && !(IsCancelled ?? false) && !(IsRejected ?? false))
            {
                value = CustomTransactionStatus.Draft.ToString()!;
            }
            else
            {
                value = "UNKNOWN";
            }
        }
    }

    /// <summary>
    /// The flag fields start at false rather than null, so a fresh instance derives Draft and
    /// CanCancel reads true without any extra setup.
    /// </summary>
    private bool? sentToApprove = false;
    [CustomModelField(datatype: EnumDataTypes.Bool
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public bool? SentToApprove { get => sentToApprove; set => sentToApprove = value; }

    private bool? isConfirmed = false;
    [CustomModelField(datatype: EnumDataTypes.Bool
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public bool? IsConfirmed { get => isConfirmed; set => isConfirmed = value; }

    private bool? isRejected = false;
    [CustomModelField(datatype: EnumDataTypes.Bool
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public bool? IsRejected { get => isRejected; set => isRejected = value; }

    private bool? isCancelled = false;
    [CustomModelField(datatype: EnumDataTypes.Bool
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public bool? IsCancelled { get => isCancelled; set => isCancelled = value; }

    private bool? isApproved = false;
    [CustomModelField(datatype: EnumDataTypes.Bool
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public bool? IsApproved { get => isApproved; set => isApproved = value; }

    private bool? isReleased = false;
    [CustomModelField(datatype: EnumDataTypes.Bool
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public bool? IsReleased { get => isReleased; set => isReleased = value; }

    private bool? isClosed = false;
    [CustomModelField(datatype: EnumDataTypes.Bool
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public bool? IsClosed { get => isClosed; set => isClosed = value; }

    /// <summary>
    /// Among the state getters here, only CanUnApprove reads this flag: a locked order reads as not
    /// un-approvable. The property is virtual, so a derived record can override it.
    /// </summary>
    private bool? isLocked = false;
    [CustomModelField(datatype: EnumDataTypes.Bool
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public virtual bool? IsLocked { get => isLocked; set => isLocked = value; }

    /// <summary>
    /// The lifecycle timestamps start null, and nothing in this record sets them when the matching
    /// flag changes, so callers must keep them in step with the flags.
    /// </summary>
    private DateTime? releasedDate = null;
    [CustomModelField(datatype: EnumDataTypes.Date
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public DateTime? ReleasedDate { get => releasedDate; set => releasedDate = value; }

    private DateTime? approvedDate = null;
    [CustomModelField(datatype: EnumDataTypes.Date
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public DateTime? ApprovedDate { get => approvedDate; set => approvedDate = value; }

    private DateTime? closedDate = null;
    [CustomModelField(datatype: EnumDataTypes.Date
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public DateTime? ClosedDate { get => closedDate; set => closedDate = value; }

    private DateTime? cancelledDate = null;
    [CustomModelField(datatype: EnumDataTypes.Date
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public DateTime? CancelledDate { get => cancelledDate; set => cancelledDate = value; }

    [CustomModelField(datatype: EnumDataTypes.Bool
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public bool CanCancel
    {
        get
        {
            // Cancelling is allowed only before approval work starts and before any terminal
            // state. Draft and Confirmed orders can be cancelled; IsRejected is not tested, so a
            // rejected order with SentToApprove false can be cancelled too. Setting SentToApprove
            // to true makes this false.
            return !(IsApproved ?? false) && !(SentToApprove ?? false) && !(IsClosed ?? false) && !(IsCancelled ?? false) && !(IsReleased ?? false);
        }
    }

    [CustomModelField(datatype: EnumDataTypes.Bool
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public bool CanClose
    {
        get
        {
            // Closing needs an order that is both approved and released and not yet closed or
            // cancelled. For example, an approved order that is not released gives false, and
            // setting IsReleased to true makes it true.
            return (IsApproved ?? false) && !(IsClosed ?? false) && !(IsCancelled ?? false) && (IsReleased ?? false);
        }
    }

    private string? cancelReason = null;
    /// <summary>
    /// The disabled and isLocked expressions name IsCancelled and CanCancel as text, so renaming
    /// those properties means updating these strings as well.
    /// </summary>
    [MaxLength(255)]
    [CustomModelField(datatype: EnumDataTypes.Text
        , editable: "False"
        , disabled: "IsCancelled=True"
        , visible: "False"
        , required: null
        , isLocked: "CanCancel=True or IsCancelled=True"
        , isProtected: true
        )]
    public string? CancelReason { get => cancelReason; set => cancelReason = value; }


    /// <summary>
    /// Permission stored through CanUnApprove's setter; it stays null until assigned, and the
    /// getter reads null as false.
    /// </summary>
    private bool? _canUnApprove = null;

    [CustomModelField(datatype: EnumDataTypes.Bool
        , editable: null
        , disabled: null
        , visible: "True"
        , required: null
        , isLocked: "False"
        , isProtected: true
        )]
    public bool CanUnApprove
    {
        get
        {
            // The stored permission is only one term of the check. Setting CanUnApprove to true on
            // an order that is not approved, or that is locked, released or closed, still reads
            // back false. An approved, unlocked, unreleased, open order with the permission set
            // gives true; releasing it turns the result false.
            return !(IsClosed ?? false) && (IsApproved ?? false) && !(IsLocked ?? false) && !(IsReleased ?? false) && (this._canUnApprove ?? false);
        }
        set
        {
            this._canUnApprove = value;
        }
    }


    /// <summary>
    /// None of the state or permission getters above reads this value; it is kept only as a string
    /// of up to 255 characters.
    /// </summary>
    private string? approvalInstanceId = null;

    [MaxLength(255)]
    public virtual string? ApprovalInstanceId { get => approvalInstanceId; set => approvalInstanceId = value; }
    #endregion HasApproval state Management


}
