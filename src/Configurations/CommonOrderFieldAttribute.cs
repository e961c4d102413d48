/*
 * Attribute that records per-field order settings: read-only, editable, required, data type, a
 * source doc code, whether the field is returned in a response, and a RequiredWhen string. The
 * constructors only store values. The CanEdit and IsRequired getters then let IsReadOnly take
 * precedence, so a read-only field never reports itself as editable or required.
 */
using CustomSharedLib.Enums;
using System;

namespace CustomSharedLib.Configurations
{
    /// <summary>
    /// Used to set common developer preferences for certain fields
    /// </summary>
    public class CommonOrderFieldAttribute : Attribute
    {
        private readonly bool isReadOnly;
        private readonly bool canEdit;
        private readonly bool isRequired;
        private readonly EnumDataTypes datatype;
        private readonly string? sourceDocCode;
        private readonly bool returnInResponse;
        public bool IsReadOnly => isReadOnly;
        /// <summary>
        /// When canEdit is true the result is !isReadOnly, otherwise false; for example
        /// canEdit=true with isReadOnly=true gives false.
        /// </summary>
        public bool CanEdit => canEdit ? !isReadOnly : canEdit;
        public bool IsRequired => isRequired ? !isReadOnly : isRequired;
        public bool ReturnInResponse => returnInResponse;
        public string? RequiredWhen { get; set; }
        public EnumDataTypes Datatype => datatype;
        /// <summary>
        /// Null when no source doc code was passed.
        /// </summary>
        public string SourceDocCode => sourceDocCode;
        public CommonOrderFieldAttribute(bool isReadOnly = true, bool canEdit = false, bool isRequired = false, EnumDataTypes dataType = EnumDataTypes.Text, string? _srcDocCode = null, bool returnInResponse = true, string? requiredWhen = null)
        {
            this.isReadOnly = isReadOnly;
            this.canEdit = canEdit;
            this.isRequired = isRequired;
            this.datatype = dataType;
            this.sourceDocCode = _srcDocCode;
            this.returnInResponse = returnInResponse;
            this.RequiredWhen = requiredWhen;
        }
        /// <summary>
        /// The shorter overloads derive canEdit and isRequired from !isReadOnly, so
        /// isReadOnly=false makes the field editable and required; RequiredWhen stays null.
        /// </summary>
        public CommonOrderFieldAttribute(bool isReadOnly = true)
        {
            this.isReadOnly = isReadOnly;
            this.canEdit = !isReadOnly;
            this.isRequired = !isReadOnly;
            this.datatype = EnumDataTypes.Text;
            this.sourceDocCode = null;
            this.returnInResponse = true;
        }
        public CommonOrderFieldAttribute(bool isReadOnly = true, EnumDataTypes dataType = EnumDataTypes.Text)
        {
            this.isReadOnly = isReadOnly;
            this.canEdit = !isReadOnly;
            this.isRequired = !isReadOnly;
            this.datatype = dataType;
            this.sourceDocCode = null;
            this.returnInResponse = true;
        }
    }
}
