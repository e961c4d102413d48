/*
 * Result type of the update command; it adds nothing to ApprovalModels, so it carries the same
 * fields.
 */
using BuildingBlocks.Core.Model;
using CustomSharedLib.ApprovalMatrixIntegration.Models;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features;
public record ApprovalMatrixResult : ApprovalModels
{
    public ApprovalMatrixResult() : base()
    {
    }
}
