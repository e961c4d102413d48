/*
 * Groups module parameter requests under a category name and sort position, with the parameter
 * list starting empty instead of null.
 */
namespace CustomSharedLib.ModuleParameterInfo.Contracts;

public record CategoryWithParams
{
    public int SortNo { get; set; }
    public string CategoryName { get; set; }
    public List<ModuleParametersRequest> Params { get; set; } = new List<ModuleParametersRequest>();

    public CategoryWithParams(int sortNo, string categoryName)
    {
        SortNo = sortNo;
        CategoryName = categoryName;
    }
}
