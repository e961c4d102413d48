/*
 * Holds a page position and totals and derives next and previous flags from them. Paginate counts
 * the query and rounds the page count up.
 */
using CustomSharedLib.Pagination;

namespace CustomSharedLib.Pagination;
/// <summary>
/// For Internal Use 
/// </summary>
public class PaginationInfo<T>
{
    public PaginationInfo(int page, int pageSize, int total, int totalPages)
    {
        PageIndex = page;
        PageSize = pageSize;
        TotalItems = total;
        TotalPages = totalPages;
    }

    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public int TotalItems { get; set; }
    public int TotalPages { get; set; }

    /// <summary>
    /// Treats PageIndex as 1-based: page 2 of size 10 with 25 items gives 20 &lt; 25, so there is a
    /// next page.
    /// </summary>
    public bool HasNext => PageIndex * PageSize < TotalItems;
    public bool HasPrevious => PageIndex > 1;

    public static PaginationInfo<T> Paginate(IQueryable<T> query, int pageIndex, int pageSize)
    {
        var totalCount = query.Count();
        // Only the count runs against the query, which is not paged here; 25 items at size 10
        // gives 2.5, which rounds up to 3 pages.
        return new PaginationInfo<T>(pageIndex, pageSize, totalCount, (int)Math.Ceiling(totalCount / (double)pageSize));
    }
}
