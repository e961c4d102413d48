/*
 * Moves a persisted approval-tracked record from its current state to a requested one by rewriting
 * its set of boolean flags and timestamps, then logs the change. ChangeOrderState loads the entity
 * through the shared context, returns early when the requested state already matches, and rejects
 * any change to a closed record and any change other than closing to a released record. A switch
 * on the normalized state name then checks that state's preconditions and sets the flags. After
 * the switch, the old and new state names go to the document log. No save is done on the context
 * here: the returned flag tells the caller whether the tracked entity was modified.
 */
using BuildingBlocks.Exceptions;
using CustomSharedLib;
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentLogInfo.Contract;
using CustomSharedLib.Helpers;
using CustomSharedLib.OrdersHasApproval.Models;
using CustomSharedLib.WarningIgnoreInfo.Contracts;
using Mapster;
using MapsterMapper;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

namespace CustomSharedLib.OrdersHasApproval.Contracts;

public record OrdersHasApprovalService : IOrdersHasApprovalService
{

    private readonly string ModuleName="x".Replace("Lordezo", "");
    private readonly IMapper _mapper;
    private readonly CustomSharedDbContext _context;
    private readonly IMediator _mediator;
    private readonly ISaveDocumentLogs _saveDocumentLogs;
    private readonly IServiceProvider _sp;
    private readonly IWarningIgnoreService _warningIgnore;

    public OrdersHasApprovalService(
        IMapper mapper,
        IMediator mediator,
        ISaveDocumentLogs saveDocumentLogs,
        IServiceProvider sp,
        IWarningIgnoreService warningIgnoreService)
    {
        _mapper = mapper;
        _mediator = mediator;
        _sp = sp;
        // The context is taken from the provider instead of the constructor, so each instance uses
        // whatever context lifetime the container gives that provider.
        _context = _sp.GetRequiredService<CustomSharedDbContext>();
        _saveDocumentLogs = saveDocumentLogs;
        _warningIgnore = warningIgnoreService;
    }

    /// <summary>
    /// Generic over any HasApproval record. The direct flags let approval and release be skipped,
    /// and text is used only as the cancel reason. The tuple's first item is false only on the
    /// no-change path.
    /// </summary>
    public async Task<(bool saveChanges, TEntity order)> ChangeOrderState<TEntity>(Guid Id, string StateId, string RecordFlag, string text, string? docCode = null, bool canReleasedDirectly = false, bool canApproveDirectly = false)
        where TEntity : HasApproval
    {
        // Throws rather than returning null, so callers never get a null entity.
        TEntity? exist = await _context.GetEntityByIdAsync<TEntity>(Id);
        if (exist == null)
        {
            throw new ServiceDomainException($"Not Found Record with id({Id}) !");
        }
        // Snapshot taken before any flag changes, so the log can report the old state.
        TEntity? snapshot = exist with { };
        // This check only trims and lowercases, while the switch also removes spaces. So "Under
        // Approving" against a stored "underapproving" does not return here but still reaches the
        // underapproving case.
        if (exist.StateId.Trim().ToLower() == StateId.Trim().ToLower())
        {
            // On this path the caller gets a mapper-produced instance, not the tracked entity, and
            // a false flag.
            return (IsChanged: false, result: _mapper.Map<TEntity>(exist));
        }

        if (exist.IsClosed ?? false)
        {
            throw new ValidationException("The record is closed could not " + StateId);
        }
        // Once released, the only way forward is closing, which is why the closed case can still
        // see a released record.
        if ((exist.IsReleased ?? false)
            && !StateId.Equals2("closed"))
        {
            throw new ValidationException($"The record is released");
        }
        // Example: " Under Approving " becomes "underapproving".
        var state = StateId.Trim().Replace(" ", "").ToLower();
        switch (state)
        {
            case "released":
                // With direct release the record jumps to the fully approved and released shape
                // from any unreleased state, with no approval checks.
                if (canReleasedDirectly)
                {
                    exist.IsReleased = true;
                    exist.IsApproved = true;
                    exist.SentToApprove = true;
                    exist.IsConfirmed = true;
                    exist.IsRejected = false;
                    exist.IsCancelled = false;
                    exist.IsClosed = false;
                    exist.CanUnApprove = false;
                    exist.ReleasedDate = DateTime.UtcNow;
                    exist.ApprovedDate = DateTime.UtcNow;
                    exist.CancelledDate = default;
                    exist.ClosedDate = default;
                }
                else
                {

                    // The normal path requires an approval that has not been rejected or cancelled
                    // first.
                    if (!(exist.IsApproved ?? false))
                    {
                        throw new ValidationException("Could not release the record that is not approved");
                    }
                    if (exist.IsRejected ?? false)
                    {
                        throw new ValidationException("Could not release the record  that is Rejected");
                    }
                    if (exist.IsCancelled ?? false)
                    {
                        throw new ValidationException("Could not release the record  that is Cancelled");
                    }

                    exist.IsReleased = true;
                    exist.IsRejected = false;
                    exist.IsCancelled = false;
                    exist.IsClosed = false;
                    exist.CanUnApprove = false;
                    exist.ReleasedDate = DateTime.UtcNow;
                }

                break;
            case "approved":
                if (exist.IsReleased ?? false)
                {
                    throw new ValidationException("Could not change state of  released record");
                }
                // Here canReleasedDirectly also releases the record in the same call.
                // canApproveDirectly is not consulted in this case.
                if (canReleasedDirectly)
                {

                    exist.IsApproved = true;
                    exist.SentToApprove = true;
                    exist.IsConfirmed = true;
                    exist.IsCancelled = false;
                    exist.IsClosed = false;
                    exist.CanUnApprove = false;
                    exist.ApprovedDate = DateTime.UtcNow;

                    exist.IsReleased = true;
                    exist.ReleasedDate = DateTime.UtcNow;
                }
                else
                {
                    // The normal approval needs both confirmation and a pending send-to-approve
                    // (the underapproving state).
                    if (!(exist.IsConfirmed ?? false))
                    {
                        throw new ValidationException("Could not approve the record that is not confirmed or submitted");
                    }

                    if (!(exist.SentToApprove ?? false))
                    {
                        throw new ValidationException("Could not approve the record  that was not sent to approve");
                    }
                    if (exist.IsRejected ?? false)
                    {
                        throw new ValidationException("Could not approve the record  that is Rejected");
                    }
                    if (exist.IsCancelled ?? false)
                    {
                        throw new ValidationException("Could not Approve the record  that is Cancelled");
                    }
                    exist.IsApproved = true;
                    exist.IsRejected = false;
                    exist.IsCancelled = false;
                    exist.IsCancelled = false;
                    exist.IsClosed = false;
                    // Only this normal approval path sets CanUnApprove to true, so only records
                    // approved this way can later go through unapprove. Approvals made by any
                    // direct path leave it false.
                    exist.CanUnApprove = true;
                    exist.ApprovedDate = DateTime.UtcNow;
                    exist.CancelledDate = default;
                    exist.ClosedDate = default;
                }
                break;
            case "rejected":
                if (exist.IsApproved ?? false)
                {
                    throw new ValidationException("Could not reject the record  that is Approved");
                }
                if (!(exist.SentToApprove ?? false))
                {
                    throw new ValidationException("Could not reject the record  that is not under approving");
                }
                // Rejecting also clears IsConfirmed and SentToApprove, so the record must be
                // confirmed and sent again before it can be approved.
                exist.IsApproved = false;
                exist.IsConfirmed = false;
                exist.IsRejected = true;
                exist.IsCancelled = false;
                exist.IsClosed = false;
                exist.SentToApprove = false;
                exist.CanUnApprove = false;
                break;
            case "draft":
                if (exist.IsApproved ?? false)
                {
                    throw new ValidationException("Could not draft the record  that is Approved");
                }
                // Draft clears the workflow flags but leaves the date fields as they were.
                exist.IsApproved = false;
                exist.IsConfirmed = false;
                exist.SentToApprove = false;
                exist.IsRejected = false;
                exist.IsCancelled = false;
                exist.IsClosed = false;
                exist.CanUnApprove = false;
                break;
            // "submitted" and "confirmed" are two names for the same transition.
            case "submitted":
            case "confirmed":
                if (exist.IsApproved ?? false)
                {
                    throw new ValidationException("Could not Confirm the record  that is Approved");
                }
                if (exist.SentToApprove ?? false)
                {
                    throw new ValidationException("Could not Confirm the record  that was sent to Approve");
                }
                exist.IsConfirmed = true;
                // Direct approval here also marks the record as sent to approve.
                // canReleasedDirectly only matters when canApproveDirectly is true.
                if (canApproveDirectly)
                {
                    exist.IsApproved = true;
                    exist.SentToApprove = true;
                    exist.ApprovedDate = DateTime.UtcNow;

                    if (canReleasedDirectly)
                    {
                        exist.IsReleased = true;
                        exist.ReleasedDate = DateTime.UtcNow;
                    }

                }
                exist.IsRejected = false;
                exist.IsCancelled = false;
                exist.IsClosed = false;
                exist.CanUnApprove = false;
                break;
            case "underapproving":
                // Sending to approve needs a confirmed, not yet approved record.
                if (!(exist.IsConfirmed ?? false))
                {
                    throw new ValidationException("Could not Send the record  to Approve while it is not Confirmed");
                }
                if (exist.IsApproved ?? false)
                {
                    throw new ValidationException("the record  is Approved ");
                }
                if (canApproveDirectly)
                {
                    exist.IsApproved = true;
                    exist.ApprovedDate = DateTime.UtcNow;
                    if (canReleasedDirectly)
                    {
                        exist.IsReleased = true;
                        exist.ReleasedDate = DateTime.UtcNow;
                    }
                }
                exist.SentToApprove = true;
                exist.IsRejected = false;
                exist.IsCancelled = false;
                exist.IsClosed = false;
                exist.CanUnApprove = false;
                // Each send-to-approve gets a fresh instance id, so a record that is rejected and
                // sent again carries a new id.
                exist.ApprovalInstanceId = Guid.NewGuid().ToString();
                break;
            case "cancelled":
                if ((exist.IsCancelled ?? false))
                {
                    throw new ValidationException("The record is already cancelled");
                }
                // CanCancel is an entity property. It is checked after the already-cancelled
                // check, so a cancelled record reports that reason first.
                if (!exist.CanCancel)
                {
                    throw new ValidationException("The record cannot be cancelled ");
                }
                if ((exist.IsApproved ?? false))
                {
                    throw new ValidationException("The record is approved ");
                }
                if ((exist.SentToApprove ?? false))
                {
                    throw new ValidationException("The record is under approving ");
                }
                // An empty text keeps any earlier cancel reason rather than clearing it.
                if (!string.IsNullOrEmpty(text))
                {
                    exist.CancelReason = text;
                }
                exist.IsApproved = false;
                exist.SentToApprove = false;
                exist.IsCancelled = true;
                exist.IsClosed = false;
                exist.IsConfirmed = false;
                exist.CanUnApprove = false;
                exist.ApprovedDate = default;
                exist.CancelledDate = DateTime.UtcNow;
                exist.ClosedDate = default;
                break;

            case "unapprove":
                // The record must be approved or at least sent to approve, and CanUnApprove must
                // be true. Example: confirmed, sent, normally approved, then unapprove leaves
                // IsConfirmed true and SentToApprove false, ready to be sent again.
                if (!(exist.IsApproved ?? false))
                {
                    if (!(exist.SentToApprove ?? false))
                    {
                        throw new ValidationException("The record is not approved/sent to approve ");
                    }
                }
                if (!exist.CanUnApprove)
                {
                    throw new ValidationException("The record is can not rollback approving ");
                }

                exist.IsApproved = false;
                exist.SentToApprove = false;
                exist.IsRejected = false;
                exist.IsCancelled = false;
                exist.IsClosed = false;
                exist.CanUnApprove = false;
                exist.IsConfirmed = true;

                break;

            case "closed":
                if (exist.IsClosed ?? false)
                {
                    throw new ValidationException("The record is already closed");
                }
                // Closing needs an approved record. Released records reach this point because the
                // check near the top exempts "closed".
                if (!(exist.IsApproved ?? false))
                {
                    throw new ValidationException("The record is not approved ");
                }
                if (!(exist.CanClose))
                {
                    throw new ValidationException("The record cannot be closed ");
                }
                if ((exist.IsRejected ?? false))
                {
                    throw new ValidationException("The record is rejected ");
                }

                // Called with the entity type name, the record id, a state key and a confirmation
                // text, before any closing flags are written. Its return value is not used.
                _warningIgnore.CanIgnoreWarning(typeof(TEntity).Name, new[]
                {
                    exist.Id.ToString()  
                }, "State:Closed", "Are you sure to closing this order?");

                exist.IsRejected = false;
                exist.IsCancelled = false;
                exist.IsClosed = true;
                exist.CanUnApprove = false;
                // IsApproved and IsReleased are left set, so a closed record keeps its approval
                // state.
                exist.CancelledDate = default;
                exist.ClosedDate = DateTime.UtcNow;
                break;
            default:
                // Unknown names fail only here, after the early equality check, so a name equal to
                // the stored StateId returns without error even if no case exists for it.
                throw new ValidationException("Unknown state (" + StateId + ")");
        }
        // The log gets the snapshot's StateId as the old state and the modified entity's StateId
        // as the new one, along with the caller's RecordFlag and docCode.
        await _saveDocumentLogs.RecordStateChanged<TEntity, object>(exist.Id, RecordFlag, exist, snapshot.StateId, exist.StateId, "", "", docCode);

        return (IsChanged: true, result: exist);
    }

}
