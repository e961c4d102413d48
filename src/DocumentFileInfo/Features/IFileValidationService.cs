/*
 * Contracts for validating and moving files attached to documents. Files are addressed either by
 * document code and record id, or by HasApproval-derived source and target types.
 */
using CustomSharedLib.OrdersHasApproval.Models;
namespace CustomSharedLib.DocumentFileInfo.Features;
public interface IFileValidationService
{
    Task ValidateEditRecordFile(string DocCode,Guid RecordId);
    Task MoveFiles(string SourceDocCode,Guid SourceRecordId,string TargetDocCode,Guid TargetRecordId);
    /// <summary>
    /// Returns a named tuple: whether to move, whether moving without a child file is allowed, the
    /// source file name and an int approval status.
    /// </summary>
    Task<(bool MoveAction, bool allowToMoveWithoutChieldFile,string sourceFileName, int approvalStatus)> ValidateMoveFiles<TSource>(Guid SourceRecordId) where TSource : HasApproval;
    Task MoveFiles<TSource,TTarget>(Guid SourceRecordId, Guid TargetRecordId) where TSource : HasApproval where TTarget : HasApproval;
}
public interface IDocumentFileService
{
    Task ValidateEditRecordFile(string DocCode, Guid RecordId);
}
