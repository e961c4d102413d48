/*
 * Contract for validating a record's specific fields on add or edit, with optional request field
 * values.
 */
namespace CustomSharedLib.CommonOrder.Features;
    public interface ICommonOrderSpecificFields
    {
        Task validateRecordSpecificFields<TEntity>(TEntity record, bool isAdd, Dictionary<string, string>? requestFields = null) where TEntity : class;
    }
