/*
 * Payload that names a warning by transaction ids, model name and checked value.
 */
namespace CustomSharedLib.WarningIgnoreInfo.Contracts;

public record WarningIgnoreResult
{
    public string TransactionId { get; set; }
    public string ModelName { get; set; }
    public string TheValue { get; set; }
}
