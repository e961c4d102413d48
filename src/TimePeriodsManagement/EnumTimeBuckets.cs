/*
 * Enumerates time bucket sizes from day to year, with none as 0.
 */
namespace CustomSharedLib.TimePeriodsManagement;
public enum EnumTimeBuckets
{
    none,
    day,
    week,
    month,
    quarter,
    year
}
