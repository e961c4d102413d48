/*
 * One time bucket, given by its start and end dates and a display label.
 */
namespace CustomSharedLib.TimePeriodsManagement;

public class TimePeriodResult
{
    public DateTime PeriodStartDate { get; set; }
    public DateTime PeriodEndDate { get; set; }
    public string PeriodName { get; set; } 
}
