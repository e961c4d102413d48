/*
 * Wraps one page of items with page metadata in the shared gRPC page-info DTO. It is built either
 * from an existing DTO or from an internal PaginationInfo.
 */
using App.Grpc.Protobuf.Common.v1.DTO;

namespace CustomSharedLib.Pagination;

public class PageResponseDto<TItem>
{
    public List<TItem> Items { get; set; }
    public CommonPageInfoResDto PageInfo { get; set; }

    public PageResponseDto(List<TItem> items, CommonPageInfoResDto pageInfo)
    {
        this.Items = items;
        this.PageInfo = pageInfo;
    }
    /// <summary>
    /// Copies the four counters one by one, so the HasNext and HasPrevious flags of PaginationInfo
    /// are not carried into the DTO.
    /// </summary>
    public PageResponseDto(List<TItem> items, PaginationInfo<TItem> pageInfo)
    {
        this.Items = items;
        this.PageInfo = new CommonPageInfoResDto
        {
            PageIndex = pageInfo.PageIndex,
            PageSize = pageInfo.PageSize,
            TotalItems = pageInfo.TotalItems,
            TotalPages = pageInfo.TotalPages
        };
    }
}
