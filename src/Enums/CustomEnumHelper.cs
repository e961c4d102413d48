/*
 * Lazily returns the enum values whose field, found by the value's name, carries TAttribute.
 * enumType must be typeof(TEnum), or the cast throws during enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CustomSharedLib.Enums;

public static class CustomEnumHelper
{
    public static IEnumerable<TEnum> GetEnumsWithAttribute<TAttribute, TEnum>(Type enumType) where TAttribute : Attribute where TEnum : Enum
    {
        return Enum.GetValues(enumType)
            .Cast<TEnum>()
            .Where(e => enumType.GetField(e.ToString())?.GetCustomAttributes(typeof(TAttribute), false).Any() == true);
    }
}
