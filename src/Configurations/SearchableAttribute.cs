/*
 * Marker attribute with no data; only its presence can be checked.
 */
namespace CustomSharedLib.Configurations
{
    public class SearchableAttribute : Attribute
    {
    }
}
