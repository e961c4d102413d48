/*
 * Static helpers shared across modules: email and currency format checks, a series-code splitter,
 * a lookup over loosely typed key/value arguments, and DI registration of concrete classes built
 * on a given generic base. Both validators return false instead of throwing on blank, malformed or
 * slow input, and use regex timeouts for the slow case. RegisterDerivedTypes relies on
 * GetDerivedTypes to scan an assembly, then adds each type it finds to the container.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;


namespace CustomSharedLib.Extensions;
public static class CustomExtensions
{

    /// <summary>
    /// Static and settable, so assigning either one changes the text for every caller in the
    /// process.
    /// </summary>
    public static string ModuleParametersExceptionPrefix { get; set; } = "Setting validation:\n";
    public static string ModuleParametersExceptionSuffix { get; set; } = ",Please Contact System admin";
    /// <summary>
    /// Returns false for null or blank input, and for text that is not a local part, one @, and a
    /// domain containing a dot, with no whitespace anywhere. The domain is first converted to
    /// ASCII, so an internationalized domain such as bücher.example is checked in its xn-- form.
    /// </summary>
    public static bool IsValidEmail(this string email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        // The replace pattern matches from the first @ to the end, so for a@b@c the whole b@c is
        // handed to DomainMapper. A timeout past 200 ms counts as invalid.
        try
        {
            // Normalize the domain
            email = Regex.Replace(email, @"(@)(.+)$", DomainMapper,
                                  RegexOptions.None, TimeSpan.FromMilliseconds(200));
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }

        const string emailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";

        try
        {
            return Regex.IsMatch(email, emailPattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    // Examines the domain part of the email and normalizes it.
    private static string DomainMapper(Match match)
    {
        // Use IdnMapping class to convert Unicode domain names.
        var idn = new IdnMapping();

        // Pull out and process domain name (throws ArgumentException on invalid)
        var domainName = match.Groups[2].Value;
        try
        {
            domainName = idn.GetAscii(domainName);
        }
        catch (ArgumentException)
        {
            // An unconvertible domain is left as written, so the later pattern check decides on
            // the original text.
            return match.Value;
        }

        return match.Groups[1].Value + domainName;
    }

    /// <summary>
    /// Accepts an optional single currency symbol and an optional single space, then either
    /// comma-grouped thousands or plain digits, with exactly two decimals or none. Example:
    /// "$1,234.56" and "1234" pass, while "1234.5" and "12,34" fail. No pattern branch allows a
    /// minus sign.
    /// </summary>
    public static bool IsValidCurrency(this string currency)
    {
        if (string.IsNullOrWhiteSpace(currency))
            return false;

        const string pattern = @"^\p{Sc}?\s?((\d{1,3}(,\d{3})*)|\d+)(\.\d{2})?$";
        if (!Regex.IsMatch(currency, pattern))
            return false;

        // Symbols and whitespace are stripped before parsing. NumberStyles.Number with the
        // invariant culture accepts the comma grouping, so "$ 1,000.00" parses as 1000.00.
        if (!decimal.TryParse(Regex.Replace(currency, @"[\p{Sc}\s]", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out _))
            return false;

        return true;
    }

    /// <summary>
    /// Each type found is registered as itself with a transient lifetime, not under TBase. The same
    /// collection is returned for chaining.
    /// </summary>
    public static IServiceCollection RegisterDerivedTypes<TBase>(this IServiceCollection services, Assembly assembly)
    {
        var derivedTypes = GetDerivedTypes<TBase>(assembly);
        foreach (var type in derivedTypes)
        {
            services.AddTransient(type);
        }
        return services;
    }

    /// <summary>
    /// TBase must be a generic type such as Base&lt;object&gt;, because GetGenericTypeDefinition is
    /// called on it. Only its generic definition is compared, so the type arguments given are
    /// ignored. Only a type's direct base class is checked, so a class two levels below the base is
    /// not found. Abstract classes are skipped.
    /// </summary>
    private static IEnumerable<Type> GetDerivedTypes<TBase>(Assembly assembly)
    {
        var baseType = typeof(TBase);
        return assembly.GetTypes()
            .Where(t => !t.IsAbstract && t.BaseType != null && t.BaseType.IsGenericType && t.BaseType.GetGenericTypeDefinition() == baseType.GetGenericTypeDefinition()).ToList();
    }

    /// <summary>
    /// Returns the text before the first ~, or the whole string when there is no ~. Null becomes
    /// empty. Example: "INV~07" gives "INV", and "~07" gives an empty string.
    /// </summary>
    public static string GetSeriesCode(string series)
    {
        var result = series ?? "";

        if (result.Contains("~"))
        {

            result = result.Split("~")[0];
        }


        return result;

    }

    /// <summary>
    /// Scans args in order for a (string, object) tuple or a KeyValuePair&lt;string, object&gt;
    /// whose key equals key exactly, case included; a tuple typed (string, int) does not match. A
    /// matching value that is already T is returned as is; any other value goes through
    /// Convert.ChangeType, which throws if it cannot become T. A null value is passed over, so a
    /// later entry with the same key can still win. With no match, the result is default(T).
    /// </summary>
    public static T? GetValue<T>(this object[] args, string key)
    {
        foreach (var arg in args)
        {
            if (arg is ValueTuple<string, object> tuple && tuple.Item1 == key)
            {
                if (tuple.Item2 is T typedValue)
                    return typedValue;
                if (tuple.Item2 != null)
                    return (T?)Convert.ChangeType(tuple.Item2, typeof(T));
            }

            if (arg is KeyValuePair<string, object> kvp && kvp.Key == key)
            {
                if (kvp.Value is T typedValue)
                    return typedValue;
                if (kvp.Value != null)
                    return (T?)Convert.ChangeType(kvp.Value, typeof(T));
            }
        }

        return default;
    }
}
