/*
 * A mutable record holding an Id, an optional StateId and nullable approval-state flags, each flag
 * defaulting to false rather than null.
 */
using CustomSharedLib.OrdersHasApproval.Models;
using System;

namespace CustomSharedLib.DocumentFileInfo.Features;

public record SharedRecordForFiles
{
    public Guid Id { get; set; }

    public string? StateId { get; set; }
    public bool? SentToApprove { get; set; } = false;
    public bool? IsConfirmed { get; set; } = false;
    public bool? IsRejected { get; set; } = false;
    public bool? IsDiscarded { get; set; } = false;
    public bool? IsApproved { get; set; } = false;
}
