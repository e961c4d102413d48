/*
 * Parses a string into any struct type by finding and calling that type's own public static
 * TryParse(string, out T) method through reflection.
 */
using System.Reflection;

namespace CustomSharedLib.ModuleParameterInfo.Contracts;

// Custom parser
public static class GenericParser
{
    public static bool TryParse<T>(string input, out T result) where T : struct
    {
        result = default;
        // MakeByRefType matches the out parameter, so for int this finds int.TryParse(string, out
        // int).
        var parseMethod = typeof(T).GetMethod("TryParse", new[] { typeof(string), typeof(T).MakeByRefType() });

        if (parseMethod == null)
            return false;

        var parameters = new object[] { input, null };
        bool success = (bool)parseMethod.Invoke(null, parameters);

        // Invoke writes the out value back into parameters[1], so "42" for int gives 42.
        if (success)
            result = (T)parameters[1];

        return success;
    }
}
