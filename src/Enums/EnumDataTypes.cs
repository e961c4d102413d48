/*
 * Enumerates data type kinds, including list-style choices and plain and nullable Guid.
 */
namespace CustomSharedLib.Enums;

public enum EnumDataTypes
{
    Text,
    Integer,
    Bool,
    Date,
    Numeric,
    DateTime,
    Currency,
    Email,
    URL,
    DropdownList,
    RadioButtonList,
    CheckboxList,
    Guid,
    NullableGuid
}
