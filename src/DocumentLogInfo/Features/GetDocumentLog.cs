namespace CustomSharedLib.DocumentLogInfo.Features;

using CustomSharedLib.DocumentLogInfo.Models;

// Level 1: Main document log record
public record DocumentLogResult : DocumentLogs
{
    // Direct children (no nesting)
    public List<DocumentLogDetailsResult>? DocumentLogDetails { get; set; }
    /// <summary>
    /// These lists hide the inherited collections of the same name. They start null, while the
    /// hidden base collections start as empty sets.
    /// </summary>
    public List<DocumentLogDetailsJsonResult>? DocumentLogDetailsJson { get; set; }

    // Nested children
    public List<DocumentLogLineResult>? DocumentLogLines { get; set; }
}

// Level 2: Is a child of DocumentLog
public record DocumentLogDetailsResult
{
    public Guid Id { get; set; }
    public string PropertyName { get; set; }
    public string PrevValue { get; set; }
    public string NewValue { get; set; }
}

public record DocumentLogDetailsJsonResult
{
    public Guid Id { get; set; }
    public string JsonValue { get; set; }
}
