/*
 * Attribute that holds UI field settings, with add, edit and read-only kept as "True"/"False"
 * text, plus data type, visibility, tracking and styling values. Every constructor except the
 * trackChanges one ends in the main constructor, which stores the string flags and derives
 * TrackChanges from the visible string.
 */
using CustomSharedLib.Enums;
using System;

namespace CustomSharedLib.Configurations
{
    /// <summary>
    /// Used to set common developer preferences for certain fields
    /// </summary>
    public class CustomModelFieldAttribute : Attribute
    {
        private readonly string? add;
        private readonly string? edit;
        private readonly string? readOnly;
        private readonly string visible;
        private readonly string? sourceDocCode;
        private readonly EnumDataTypes datatype;
        public string Add => add;
        public string Edit => edit;
        public string ReadOnly => readOnly;
        public EnumDataTypes Datatype => datatype;
        public bool SendToFrontend { get; set; } = true;

        public bool TrackChanges { get; set; } = true;
        public bool IsSpecificField { get; set; }
        public string SourceDocCode => sourceDocCode;
        public string RequiredWhen { get; set; }
        public string Visible => visible;
        public CustomModelFieldAttribute(EnumDataTypes dataType = EnumDataTypes.Text,
            string? add = null,
            string? edit = null,
            string? readOnly = null,
            string? sourceDocCode = null,
            string? visible = null,
            string? requiredWhen = null,
            bool sendToFrontend = true)
        {
            // bool.TryParse ignores case, so a readOnly of "true" or "TRUE" forces add and edit to
            // "False" whatever was passed.
            if (bool.TryParse(readOnly, out bool parsedValue) && parsedValue)
            {
                this.add = false.ToString();
                this.edit = false.ToString();
            }
            else
            {
                // Otherwise a missing add or edit defaults to "True"; a passed value is kept as
                // written, even if it is not a valid bool.
                this.add = add ?? true.ToString();
                this.edit = edit ?? true.ToString();

            }
            this.datatype = dataType;
            this.sourceDocCode = sourceDocCode;
            this.readOnly = readOnly ?? false.ToString();
            this.RequiredWhen = requiredWhen;
            this.SendToFrontend = sendToFrontend;
            this.visible = visible;

            // TrackChanges follows the visible string: a null or non-boolean visible leaves tc
            // false, replacing the default of true.
            bool.TryParse(visible, out var tc);
            this.TrackChanges = tc;
        }
        /// <summary>
        /// Sets only TrackChanges; the strings stay null, Datatype keeps its default enum value and
        /// SendToFrontend stays true.
        /// </summary>
        public CustomModelFieldAttribute(bool trackChanges)
        {
            this.TrackChanges = trackChanges;
        }

        public bool IsLocked { get; set; }
        public bool IsProtected { get; set; }
        public string ExtraCss { get; set; }
        public string RenderVisitableExpression { get; set; }

        /// <summary>
        /// Editable sets Add and Edit, disabled sets ReadOnly and required sets RequiredWhen.
        /// </summary>
        public CustomModelFieldAttribute(EnumDataTypes datatype, string? editable, string? disabled, string? visible, string? required, string? isLocked, bool isProtected)
            : this(datatype, editable, editable, disabled, null, visible, required)
        {
            // IsLocked is true only when isLocked parses to true; null or other text gives false.
            this.IsLocked = bool.TryParse(isLocked, out var locked) && locked;
            this.IsProtected = isProtected;
        }

        /// <summary>
        /// Goes through the main constructor with only the data type, so Add and Edit are "True",
        /// ReadOnly is "False" and TrackChanges is false.
        /// </summary>
        public CustomModelFieldAttribute(string extraCss, string renderVisitableExpression, EnumDataTypes enumDataType = EnumDataTypes.Text)
            : this(enumDataType)
        {
            this.ExtraCss = extraCss;
            this.RenderVisitableExpression = renderVisitableExpression;
        }
    }
}
