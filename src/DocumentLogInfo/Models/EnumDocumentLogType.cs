/*
 * Kinds of document log entry, from Add through RelatedUpdate.
 */
namespace CustomSharedLib.DocumentLogInfo.Models;

public enum EnumDocumentLogType
{
    Add,
    Update,
    Delete,
    ChangeState,
    RelatedUpdate
}
