/*
 * Extension methods that compare two strings after turning null into empty, lowercasing with the
 * current culture and trimming, so an empty or null second argument makes IsStartWith and
 * IsContains return true.
 */
namespace CustomSharedLib.Helpers;
public static class CustomComparingHelper
{
    public static bool IsEqual(this string val1, string val2)
    {
        return (val1 ?? "").ToLower().Trim().Equals((val2 ?? "").ToLower().Trim());
    }
    public static bool IsStartWith(this string val1, string val2)
    {
        return (val1 ?? "").ToLower().Trim().StartsWith((val2 ?? "").ToLower().Trim());
    }
    public static bool IsContains(this string val1, string val2)
    {
        return (val1 ?? "").ToLower().Trim().Contains((val2 ?? "").ToLower().Trim());
    }
}
