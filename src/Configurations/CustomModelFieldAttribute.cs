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
            // A readOnly string that parses to true forces Add and Edit to "False", whatever was
            // passed for them.
            if (bool.TryParse(readOnly, out bool parsedValue) && parsedValue)
            {
                this.add = false.ToString();
                this.edit = false.ToString();
            }
            else
            {
                // Flags are kept as bool.ToString() text, so an unset value becomes "True".
                this.add = add ?? true.ToString();
                this.edit = edit ?? true.ToString();

            }
            this.datatype = dataType;
            this.sourceDocCode = sourceDocCode;
            this.readOnly = readOnly ?? false.ToString();
            this.RequiredWhen = requiredWhen;
            this.SendToFrontend = sendToFrontend;
            this.visible = visible;

            // TrackChanges follows visible, not a track-changes argument. A null or non-boolean
            // visible gives false, which replaces the property's default of true.
            bool.TryParse(visible, out var tc);
            this.TrackChanges = tc;
        }
        /// <summary>
        /// Add, Edit, ReadOnly and Visible stay null here, and Datatype stays Text; SendToFrontend
        /// keeps its default true.
        /// </summary>
        public CustomModelFieldAttribute(bool trackChanges)
        {
            this.TrackChanges = trackChanges;
        }
    }
}
