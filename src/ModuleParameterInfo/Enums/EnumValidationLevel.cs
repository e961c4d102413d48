namespace CustomSharedLib.ModuleParameterInfo.Enums;

/// <summary>
/// Where a parameter is validated; numbering is implicit.
/// </summary>
public enum EnumValidationLevel
{
    Both,       // Can be validated in both the backend and the frontend
    Backend,    // The backend is where it should be validated
    Frontend    // The frontend is where it should be validated
}
