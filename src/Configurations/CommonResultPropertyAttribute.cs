/*
 * Attribute that describes how a result property is shown: header text, column type, and whether
 * it is a lookup, sortable or frozen. The constructor fixes all of these values.
 */
using System;

namespace CustomSharedLib.Configurations
{
    /// <summary>
    /// Used to set common developer preferences for certain fields
    /// </summary>
    public class CommonResultPropertyAttribute : Attribute
    {
        private readonly string? type;
        private readonly bool isSortable;
        private readonly bool isFrozen;
        private readonly bool isLookup;
        private readonly string? header;
        public bool IsSortable => isSortable;
        public bool IsLookup => isLookup;
        public bool IsFrozen => isFrozen;
        public string? Header => header;
        /// <summary>
        /// IsLookup overrides the given type: with islookup=true, Type returns "lookup" even when a
        /// type was passed.
        /// </summary>
        public string? Type => IsLookup ? "lookup" : type;
        public CommonResultPropertyAttribute(string? header = null, string? type = null, bool islookup = false, bool isSortable = false, bool isFrozen = false)
        {
            this.header = header;
            this.type = type;
            this.isLookup = islookup;
            this.isSortable = isSortable;
            this.isFrozen = isFrozen;
        }
    }
}
