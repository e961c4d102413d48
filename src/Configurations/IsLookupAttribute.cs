/*
 * Attribute carrying lookup options: a primary flag, the field text shown in a lookup, and a
 * filter flag.
 */
namespace CustomSharedLib.Configurations
{
    public class IsLookupAttribute : Attribute
    {
        private readonly bool isPrimary;
        private readonly string fieldLookupText;
        public bool IsPrimary => isPrimary;

        public string FieldLookupText => fieldLookupText;

        public bool IsFilter { get; }

        /// <summary>
        /// Every argument is optional, so a bare [IsLookup] gives false, null, false.
        /// </summary>
        public IsLookupAttribute(bool isPrimary = false, string fieldTextInLookup = null, bool isFilter = false)
        {
            IsFilter = isFilter;
            this.isPrimary = isPrimary;
            fieldLookupText = fieldTextInLookup;
        }
    }
}
