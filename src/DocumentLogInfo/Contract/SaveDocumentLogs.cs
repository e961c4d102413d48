/*
 * Builds a change-log entry for a record, optionally with per-line entries, and adds it to the
 * database context. The Record methods take the document code from DocCodeAttribute on T when none
 * is given, pick the log type and a default description, and call SaveDocLogs. SaveDocLogs
 * resolves the document, builds the entry, and uses GetAlteredProperties to turn old/new object
 * pairs into property-level rows. Nothing here saves changes, so the entry is written only when
 * the caller saves the shared context.
 */
using BuildingBlocks.EFCore;
using CustomSharedLib.Configurations;
using CustomSharedLib.DocumentDictionaryInfo.Models;
using CustomSharedLib.DocumentLogInfo.Models;
using Mapster;
using MapsterMapper;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace CustomSharedLib.DocumentLogInfo.Contract;

public class SaveDocumentLogs : ISaveDocumentLogs
{
    private readonly IDbContext _context;
    private readonly IMapper _mapper;
    private readonly ILogger<SaveDocumentLogs> _logger;

    public SaveDocumentLogs(IDbContext context, IMapper mapper, ILogger<SaveDocumentLogs> logger)
    {
        _context = context;
        _mapper = mapper;
        _logger = logger;
    }

    /// <summary>
    /// Entry-level property details are produced only for Update. Line details are produced for
    /// every log type, and GetAlteredProperties decides per type which values count.
    /// </summary>
    public async Task SaveDocLogs<T, TLine>(string DocCode, Guid RecordId, string RecordFlag, EnumDocumentLogType logType, T oldObject, T newObject, string LogDescription = "", string Notes = "", string OldStatus = "",
        string NewStatus = "", List<SaveDocumentLogLineRequest<TLine>> lines = null)
    {
        // The code is matched trimmed and case-insensitively in a synchronous query. When no
        // document matches, the entry is still built, with an empty DocCode and DocumentId -1.
        var doc = _context.Set<Documents>().Where(d => d.DocCode.Trim().ToLower().Equals(DocCode.Trim().ToLower())).FirstOrDefault();
        DocumentLogs documentLog = new DocumentLogs()
        {
            Id = Guid.NewGuid(),
            LogType = logType,
            DocCode = doc == null ? "" : doc.DocCode,
            RecordFlag = RecordFlag,
            DocumentId = doc == null ? -1 : doc.Id,
            LogDescription = LogDescription,
            Notes = Notes,
            RecordId = RecordId,
            PrevStatus = OldStatus,
            NewStatus = NewStatus
        };
        // An update also keeps each changed property with its old and new value.
        if (logType == EnumDocumentLogType.Update)
        {
            // GetAlteredProperties returns null when both objects are null, hence the
            // empty-dictionary fallback. Values are stored as their ToString text, and a null
            // value stays null.
            foreach (var prop in GetAlteredProperties(oldObject, newObject, logType) ?? new())
            {
                documentLog.DocumentLogDetails.Add(new DocumentLogDetails()
                {
                    Id = Guid.NewGuid(),
                    DocumentLogId = documentLog.Id,
                    PropertyName = prop.Key,
                    PrevValue = prop.Value.PreviousValue?.ToString(),
                    NewValue = prop.Value.NewValue?.ToString()
                });
            }
        }
        // Each given line is kept with the properties that differ between its old and new object.
        foreach (var line in lines ?? new())
        {
            var logLine = new DocumentLogLines()
            {
                Id = Guid.NewGuid(),
                DocumentLogId = documentLog.Id,
                DocumentLineId = line.DocumentLineId,
                LogDescription = line.LogDescription
            };
            foreach (var prop in GetAlteredProperties(line.OldObject, line.NewObject, logType) ?? new())
            {
                // Each line detail points both at the log entry and at its own line, so it can be
                // found from either.
                logLine.DocumentLogLineDetails.Add(new DocumentLogLineDetails()
                {
                    Id = Guid.NewGuid(),
                    DocumentLogId = documentLog.Id,
                    DocumentLogLineId = logLine.Id,
                    PropertyName = prop.Key,
                    PrevValue = prop.Value.PreviousValue?.ToString(),
                    NewValue = prop.Value.NewValue?.ToString()
                });
            }
            documentLog.DocumentLogLines.Add(logLine);
        }
        // AddAsync only marks the entry for insertion, together with the details and lines
        // reachable from it.
        await _context.Set<DocumentLogs>().AddAsync(documentLog);

    }

    /// <summary>
    /// When docCode is empty, it is read from DocCodeAttribute on T; if T lacks the attribute,
    /// reading Name throws. The new object is passed as both old and new. Since the type is Add,
    /// only lines get details, each listing the non-null values of its new object.
    /// </summary>
    public async Task RecordAdded<T, TLine>(Guid RecordId, string RecordFlag, T newObject, string LogDescription = "", string Notes = "", List<SaveDocumentLogLineRequest<TLine>> lines = null,string docCode=null)
    {
        if (string.IsNullOrEmpty(docCode))
        {
            docCode = typeof(T).GetCustomAttribute<DocCodeAttribute>().Name;
        }
        await SaveDocLogs(docCode, RecordId, RecordFlag, EnumDocumentLogType.Add, newObject, newObject, string.IsNullOrEmpty(LogDescription)? "Record Added" : LogDescription,
            Notes, null, null, lines);
    }

    /// <summary>
    /// Mirrors RecordAdded with Delete, so each line records the non-null values of its old object.
    /// </summary>
    public async Task RecordDeleted<T, TLine>(Guid RecordId, string RecordFlag, T oldObject, string LogDescription = "", string Notes = "", List<SaveDocumentLogLineRequest<TLine>> lines = null,string docCode = null)
    {
        if (string.IsNullOrEmpty(docCode))
        {
            docCode = typeof(T).GetCustomAttribute<DocCodeAttribute>().Name;
        }
        await SaveDocLogs(docCode, RecordId, RecordFlag, EnumDocumentLogType.Delete, oldObject, oldObject, string.IsNullOrEmpty(LogDescription) ? "Record Deleted" : LogDescription,
               Notes, null, null, lines);
    }

    /// <summary>
    /// Only this path writes entry-level property details. OldStatus and NewStatus are left null.
    /// </summary>
    public async Task RecordUpdated<T, TLine>(Guid RecordId, string RecordFlag, T oldObject, T newObject, string LogDescription = "", string Notes = "", List<SaveDocumentLogLineRequest<TLine>> lines = null,string docCode=null)
    {
        if (string.IsNullOrEmpty(docCode))
        {
            docCode = typeof(T).GetCustomAttribute<DocCodeAttribute>().Name;
        }
        await SaveDocLogs(docCode, RecordId, RecordFlag, EnumDocumentLogType.Update, oldObject, newObject, string.IsNullOrEmpty(LogDescription) ? "Record Updated" : LogDescription
                 , Notes, null, null, lines);

    }

    /// <summary>
    /// Passes an empty line list, so a state change records no lines. The status strings are stored
    /// on the entry itself, where the query side reads them back as the State pair.
    /// </summary>
    public async Task RecordStateChanged<T, TLine>(Guid RecordId, string RecordFlag, T Record, string OldStatus, string NewStatus, string LogDescription = "", string Notes = "",string docCode=null)
    {
        if (string.IsNullOrEmpty(docCode))
        {
            docCode = typeof(T).GetCustomAttribute<DocCodeAttribute>().Name;
        }
        await SaveDocLogs(docCode, RecordId, RecordFlag, EnumDocumentLogType.ChangeState, Record, Record, string.IsNullOrEmpty(LogDescription) ? "Record State Changed" : LogDescription,
                   Notes, OldStatus, NewStatus, new List<SaveDocumentLogLineRequest<TLine>>());
    }

    /// <summary>
    /// Compares the public instance properties of the static type T, not of the runtime type. The
    /// branch is chosen by log type first and by nulls second. Add, or a null old object, records
    /// every non-null new value. Delete, or a null new object, records every non-null old value.
    /// Otherwise only values that differ are kept, so Name changing from "A" to "B" gives Name:
    /// ("A", "B"). With escapNull set, the first two branches record nothing.
    /// </summary>
    private Dictionary<string, PropertyRes> GetAlteredProperties<T>(T oldObject, T newObject, EnumDocumentLogType logType, bool escapNull = false)
    {
        var result = new Dictionary<string, PropertyRes>();

        if (oldObject == null && newObject == null)
        {
            return null;
        }
        var properties = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public);


        foreach (var prop in properties)
        {
            // Skip generic collection properties
            if (prop.PropertyType.Namespace == "System.Collections.Generic")
                continue;

            if (logType == EnumDocumentLogType.Add || oldObject == null)
            {
                if (prop.GetValue(newObject) != null && !escapNull)
                {
                    result.Add(prop.Name, new PropertyRes(null, prop.GetValue(newObject)));
                }
            }
            else if (logType == EnumDocumentLogType.Delete || newObject == null)
            {
                if (prop.GetValue(oldObject) != null && !escapNull)
                {
                    result.Add(prop.Name, new PropertyRes(prop.GetValue(oldObject), null));
                }
            }
            else
            {
                var prevVal = prop.GetValue(oldObject);
                var newval = prop.GetValue(newObject);
                // Static Equals uses the value's own Equals, so boxed numbers and strings compare
                // by value, while reference types without an override compare by identity. Two
                // nulls count as equal.
                if (!Equals(prevVal, newval))
                {
                    result.Add(prop.Name, new PropertyRes(prevVal, newval));
                }
            }

        }
        return result;
       }
}
/// <summary>
/// Carries the old and new object of one line. DocumentLineId and LogDescription are copied onto
/// the line entry as given.
/// </summary>
public record SaveDocumentLogLineRequest<TLine>
{
    public string DocumentLineId { get; set; }
    [MaxLength(255)]
    public string LogDescription { get; set; }
    public TLine OldObject { get; set; }
    public TLine NewObject { get; set; }
}
/// <summary>
/// Holds the before and after values of one property. One side is null when the value was only
/// added or only removed.
/// </summary>
public record PropertyRes
{
    public PropertyRes(object prevValue, object newValue)
    {
        PreviousValue = prevValue;
        NewValue = newValue;
    }
    public object PreviousValue { get; set; }
    public object NewValue { get; set; }
}
