/*
 * Writes document log entries for a record, either through SaveDocLogs or through shortcuts for
 * add, delete, update and state change. Every method takes the record id, a record flag and
 * optional description and notes. Only the state-change shortcut lacks typed line requests.
 */
using CustomSharedLib.DocumentLogInfo.Models;
namespace CustomSharedLib.DocumentLogInfo.Contract;
public interface ISaveDocumentLogs
{
    /// <summary>
    /// Here DocCode is required, whereas the shortcuts take an optional docCode.
    /// </summary>
    Task SaveDocLogs<T,TLine>(string DocCode, Guid RecordId, string RecordFlag, EnumDocumentLogType logType, T oldObject, T newObject, string LogDescription = "", string Notes = "", string OldStatus = "", string NewStatus = "", List<SaveDocumentLogLineRequest<TLine>>? lines = null);
    Task RecordAdded<T, TLine>(Guid RecordId, string RecordFlag, T Record, string LogDescription = "", string Notes = "", List<SaveDocumentLogLineRequest<TLine>>? lines = null,string? docCode=null);
    Task RecordDeleted<T, TLine>(Guid RecordId, string RecordFlag, T Record, string LogDescription = "", string Notes = "", List<SaveDocumentLogLineRequest<TLine>>? lines = null,string? docCode = null);
    Task RecordUpdated<T, TLine>(Guid RecordId, string RecordFlag, T oldObject, T newObject, string LogDescription = "", string Notes = "", List<SaveDocumentLogLineRequest<TLine>>? lines = null, string? docCode = null);
    Task RecordStateChanged<T, TLine>(Guid RecordId, string RecordFlag, T Record,string OldStatus,string NewStatus, string LogDescription = "", string Notes = "", string? docCode = null);
}
