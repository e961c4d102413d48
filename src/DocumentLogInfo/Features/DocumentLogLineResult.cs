/*
 * Holds one document log line: its identifier, its description, and its detail results in plain
 * and JSON form.
 */
using CustomSharedLib.Enums;

namespace CustomSharedLib.DocumentLogInfo.Features
{
    public record DocumentLogLineResult
    {
        public Guid Id { get; set; }
        public string LogDescription { get; set; }
        public List<DocumentLogDetailsResult> DocumentLogLineDetails { get; set; }
        public List<DocumentLogDetailsJsonResult> DocumentLogLineDetailsJson { get; set; }
    }
}
