/*
 * Command that records a warning acknowledgement; Id is a new Guid unless the caller sets it.
 */
namespace CustomSharedLib.WarningIgnoreInfo.Features.AddingWarningIgnore.V1;

public record AddWarningIgnore(string TransactionId, string ModelName, string TheValue, string OtherDetails) 
    : ICommand<bool>,IInternalCommand   {
    public Guid Id { get; set; } = Guid.NewGuid();
}
