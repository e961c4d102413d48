/*
 * Extension that is true only for a nullable Guid holding a value other than Guid.Empty.
 */
using BuildingBlocks.Exceptions;

namespace CustomSharedLib.ValidationHelperInfo;

public static class CustomValidationHelper
{
    public static bool IsNotEmpty(this Guid? field)
    {
        if (field.HasValue && field.Value != Guid.Empty)
        {
            return true;
        }
        return false;
    }
}
