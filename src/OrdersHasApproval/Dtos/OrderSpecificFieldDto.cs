/*
 * Describes one dynamic order field and turns its raw string value into a typed object. The
 * constructor fills in defaults: Text type, not required, editable, and an empty default and
 * description. GetValue first checks whether the field is required, then maps missing input to
 * null, then parses the value according to Datatype. Bad input raises a ValidationException
 * carrying status 400.
 */
using BuildingBlocks.Exceptions;
using CustomSharedLib.Configurations;
using CustomSharedLib.Enums;
using CustomSharedLib.Extensions;
using Microsoft.AspNetCore.Http;

namespace CustomSharedLib.OrdersHasApproval.Dtos;

public class OrderSpecificFieldDto
{
    public OrderSpecificFieldDto(string fieldName
        , string? dataType = null
        , bool? isRequired = null
        , bool? canEdit = null
        , string? defaultValue = null
        , string? desc = null
        , string? docCode = null
        ,CustomModelFieldAttribute? _attr = null)
    {
        FieldName = fieldName;
        // The type is stored as an enum member name because GetValue's switch compares it against
        // nameof values, so a name that matches no case passes the raw string through.
        Datatype = dataType != null ? dataType : EnumDataTypes.Text.ToString();
        IsRequired = isRequired ?? false;
        CanEdit = canEdit ?? true;
        DefaultValue = defaultValue ?? string.Empty;
        Desc = desc ?? string.Empty;
        DocCode = docCode;
        attr = _attr;
    }

    public string FieldName { get; set; }
    public string? Datatype { get; set; }
    public string? DefaultValue { get; set; }
    public bool IsRequired { get; set; }
    public string? Desc { get; set; }
    public string? DocCode { get; set; }
    public CustomModelFieldAttribute? attr { get; set; }
    /// <summary>
    /// The only constructor always assigns this, using true when canEdit is null, so the
    /// initializer is overwritten.
    /// </summary>
    public bool CanEdit { get; set; } = true;
    public object? GetValue(string? value)
    {
        object? returnObj = value;
        // The required check runs before the "null" literal check. With IsRequired true and value
        // "NULL", the value is not empty, so this check passes, and the next step returns null.
        if (IsRequired && string.IsNullOrEmpty(value))
        {
            throw new BuildingBlocks.Exceptions.ValidationException(@$"Field ({FieldName}) is required", StatusCodes.Status400BadRequest);
        }

        // The text "null" is treated as missing in any letter case.
        if (value == null || value.ToLower().Equals("null"))
        {
            return null;
        }
        else if(value == "" && Datatype != EnumDataTypes.Text.ToString())
        {
            return null;
        }
        // Text, DropdownList, CheckboxList, RadioButtonList, Email and Currency return the
        // original string. The other matched types return a parsed object.
        switch (Datatype)
        {
            case nameof(EnumDataTypes.Bool):
                if (!(bool.TryParse(value, out bool _bool)))
                {
                    throw new BuildingBlocks.Exceptions.ValidationException(@$"The Value of Dynamic Field ({FieldName}) is invalid format  ", StatusCodes.Status400BadRequest);
                }
                returnObj = _bool;
                break;
            case nameof(EnumDataTypes.Integer):
                if (!(int.TryParse(value, out int _int)))
                {
                    throw new BuildingBlocks.Exceptions.ValidationException(@$"The Value of Dynamic Field ({FieldName}) is invalid format  ", StatusCodes.Status400BadRequest);
                }
                returnObj = _int;
                break;
            case nameof(EnumDataTypes.Date):
            case nameof(EnumDataTypes.DateTime):
                // Date and DateTime share one parse using the current culture, so both yield a
                // full DateTime.
                if (!(DateTime.TryParse(value, out DateTime _date)))
                {
                    throw new BuildingBlocks.Exceptions.ValidationException(@$"The Value of Dynamic Field ({FieldName}) is invalid format  ", StatusCodes.Status400BadRequest);
                }
                returnObj = _date;
                break;
            case nameof(EnumDataTypes.Numeric):
                // double.TryParse follows the current culture, so which decimal separator is
                // accepted depends on where the code runs.
                if (!(double.TryParse(value, out double _double)))
                {
                    throw new BuildingBlocks.Exceptions.ValidationException(@$"The Value of Dynamic Field ({FieldName}) is invalid format  ", StatusCodes.Status400BadRequest);
                }
                returnObj = _double;
                break;
            case nameof(EnumDataTypes.URL):
                // Only absolute URIs pass, so relative paths are rejected, and the stored value is
                // a Uri object rather than the string.
                if (!(Uri.TryCreate(value, UriKind.Absolute, out Uri? _url)))
                {
                    throw new BuildingBlocks.Exceptions.ValidationException(@$"The Value of Field ({FieldName}) is invalid format  ", StatusCodes.Status400BadRequest);
                }
                returnObj = _url;
                break;

            case nameof(EnumDataTypes.Email):
                if (!value.IsValidEmail())
                {
                    throw new BuildingBlocks.Exceptions.ValidationException(@$"The Value of Field ({FieldName}) is invalid format  ", StatusCodes.Status400BadRequest);
                }
                break;
            case nameof(EnumDataTypes.Currency):
                if (!value.IsValidCurrency())
                {
                    throw new BuildingBlocks.Exceptions.ValidationException(@$"The Value of Field ({FieldName}) is invalid format  ", StatusCodes.Status400BadRequest);
                }
                break;
            case nameof(EnumDataTypes.Guid):
                // Guid.TryParse only validates here. The value returned comes from ToGuidOrNull,
                // not from _guid.
                if (!Guid.TryParse(value, out Guid _guid))
                {
                    throw new BuildingBlocks.Exceptions.ValidationException(@$"The Value of Field ({FieldName}) is invalid format  ", StatusCodes.Status400BadRequest);
                }
                returnObj = value.ToGuidOrNull();
                break;
            case nameof(EnumDataTypes.NullableGuid):
                // This case raises no error. It returns null when ToGuidOrNull gives null, and
                // otherwise the GUID's string form rather than a Guid object.
                returnObj = value.ToGuidOrNull() == null ? null : value.ToGuidOrNull().ToString();
                break;
            // List types return the raw string without checking it against any option set.
            case nameof(EnumDataTypes.DropdownList):
                break;
            case nameof(EnumDataTypes.CheckboxList):
                break;
            case nameof(EnumDataTypes.RadioButtonList):
                break;

        }
        return returnObj;
    }
}
