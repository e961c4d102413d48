/*
 * Splits a date range into consecutive day, week, month, quarter or year buckets, each with a
 * start, an end and a label. The switch picks the bucket size. Weekly buckets first move the start
 * back to the current culture's first weekday, and week numbers and month abbreviations also
 * follow the current culture. An enum value the switch does not handle yields null.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace CustomSharedLib.TimePeriodsManagement;

public static class TimePeriodsHelper
{
    public static List<TimePeriodResult> getPeriods(DateTime startDate, DateTime endDate, EnumTimeBuckets timeBuckets)
    {
        switch (timeBuckets)
        {
            // none is handled the same as day.
            case EnumTimeBuckets.none:
            case EnumTimeBuckets.day:
                // Count is the whole days between the dates plus one, so 1 Jan 10:00 to 3 Jan
                // 09:00 spans 1 day and gives 2 buckets. Buckets keep startDate's time of day and
                // end one millisecond before the next one starts.
                return Enumerable.Range(0, (endDate - startDate).Days + 1)
                    .Select(offset => new
                    {
                        DayStart = startDate.AddDays(offset),
                        DayEnd = startDate.AddDays(offset + 1).AddMilliseconds(-1)
                    })
                    .Select(day => new TimePeriodResult()
                    {
                        PeriodName = day.DayStart.ToString("yyyy-MM-dd"),
                        PeriodStartDate = day.DayStart,
                        PeriodEndDate = day.DayEnd
                    })
                    .ToList();
            case EnumTimeBuckets.month:
                // Counts calendar months inclusively: Nov 2023 to Feb 2024 gives 12 + 2 - 11 + 1 =
                // 4 buckets. Each ends at midnight on the last day of its month, and its label
                // uses the culture's abbreviated month name.
                return Enumerable.Range(0, (endDate.Year - startDate.Year) * 12 + endDate.Month - startDate.Month + 1)
                    .Select(offset => new DateTime(startDate.Year, startDate.Month, 1).AddMonths(offset))
                    .Select(month => new TimePeriodResult
                    {
                        PeriodStartDate = new DateTime(month.Year, month.Month, 1),
                        PeriodEndDate = new DateTime(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month)),
                        PeriodName = $"{month.Year}-{new DateTime(month.Year, month.Month, 1).ToString("MMM")}"
                    })
                    .ToList();
            case EnumTimeBuckets.week:
                // Start becomes midnight on the culture's first weekday on or before startDate.
                startDate = getFirstDayOfWeek(startDate);
                // Start aligned to 1 Jan with an end of 15 Jan gives 14 / 7 + 1 = 3 weeks. The
                // label is the year of the week start, a literal W, then the culture's week
                // number, such as 2024W3.
                return Enumerable.Range(0, (endDate - startDate).Days / 7 + 1)
                    .Select(offset => new
                    {
                        WeekStart = startDate.AddDays(offset * 7),
                        WeekEnd = startDate.AddDays(offset * 7 + 6)
                    })
                    .Select(week => new TimePeriodResult()
                    {
                        PeriodName = week.WeekStart.ToString("yyyyW") + CultureInfo.CurrentCulture.Calendar.GetWeekOfYear(week.WeekStart, CultureInfo.CurrentCulture.DateTimeFormat.CalendarWeekRule, CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek),
                        PeriodStartDate = week.WeekStart,
                        PeriodEndDate = week.WeekEnd
                    })
                    .ToList();
            case EnumTimeBuckets.quarter:
                // Quarter index is (month - 1) / 3, so Feb to Aug 2024 gives 2 - 0 + 1 = 3
                // buckets. Each begins on the first month of its quarter and ends the day before
                // the next quarter starts, such as 1 Apr to 30 Jun, labelled 2024-Q2.
                return Enumerable.Range(0, (endDate.Year - startDate.Year) * 4 + (endDate.Month - 1) / 3 - (startDate.Month - 1) / 3 + 1)
                    .Select(offset => new DateTime(startDate.Year, ((startDate.Month - 1) / 3) * 3 + 1, 1).AddMonths(offset * 3))
                    .Select(quarter => new TimePeriodResult
                    {
                        PeriodStartDate = quarter,
                        PeriodEndDate = quarter.AddMonths(3).AddDays(-1),
                        PeriodName =  $"{quarter.Year}-Q{((quarter.Month - 1) / 3 + 1)}"
                    })
                  .ToList();
            case EnumTimeBuckets.year:
                // Gives whole calendar years from the start year to the end year, whatever the
                // days within them.
                return Enumerable.Range(startDate.Year, endDate.Year - startDate.Year + 1)
                    .Select(year => new TimePeriodResult
                    {
                        PeriodStartDate= new DateTime(year, 1, 1),
                        PeriodEndDate = new DateTime(year, 12, 31),
                        PeriodName = $"{year}"
                    })
                    .ToList();
        }
        return null;
    }
    /// <summary>
    /// The remainder gives the days back to the first weekday, between 0 and 6: a Sunday with
    /// Monday first gives (7 + 0 - 1) % 7 = 6. Any time of day is dropped.
    /// </summary>
    private static DateTime getFirstDayOfWeek(DateTime startDate)
    {
        CultureInfo ciCurr = CultureInfo.CurrentCulture;
        DateTimeFormatInfo dateTimeFormat = ciCurr.DateTimeFormat;

        DayOfWeek firstDay = dateTimeFormat.FirstDayOfWeek;
        int delta = (7 + ((int)startDate.DayOfWeek - (int)firstDay)) % 7;
        return startDate.AddDays(-1 * delta).Date;
    }
}
