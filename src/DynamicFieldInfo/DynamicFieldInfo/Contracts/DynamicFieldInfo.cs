/*
 * Holds result shapes for dynamic field queries, paged with page info or unpaged, plus a field-id
 * and value pair for edits.
 */
using App.Grpc.Protobuf.Common.v1.DTO;
using CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Features;

namespace CustomSharedLib.DynamicFieldInfo.DynamicFieldInfo.Contracts;

public record GetPageDynamicFieldsResult(List<DynamicFieldResult> Items,
    CommonPageInfoResDto PageInfo);

public record GetAllDynamicFieldsResult
{
    public List<DynamicFieldResult> Items { get; set; } = new();

    public GetAllDynamicFieldsResult(List<DynamicFieldResult> items)
    {
        // The constructor replaces the default empty list with the list it is given.
        Items = items;
    }
};

public record EditFieldValue
{
    public Guid DynamicFieldId { get; set; }
    public string? TheValue { get; set; }
};
