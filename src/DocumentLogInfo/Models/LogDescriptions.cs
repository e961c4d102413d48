/*
 * Holds fixed text labels describing a record being added, updated, deleted, changed, or having
 * its state changed.
 */
namespace CustomSharedLib.DocumentLogInfo.Models;

public static class LogDescriptions
{
    public static string RecordAdded = "Record Added";
    public static string RecordUpdated = "Record Updated";
    public static string RecordDeleted = "Record Deleted";
    public static string RecordStateChanged = "Record State Changed";
    public static string RecordChanged = "Record Changed";
}
