/*
 * Records holding an order's display details for an approval request, such as number, requester,
 * amount, currency, partner, company and link; the inventory variant adds order date and
 * warehouses.
 */
namespace CustomSharedLib.ApprovalMatrixIntegration.Features;
/// <summary>
/// With nothing set, a template reads as a customer production order with an empty order type.
/// </summary>
public record ApprovalTemplateDto
{
    public string? Id { get; set; }
    //訂單名稱
    public string? OrderNameText { get; set; } = "Production Order";
    //單據種類(報案單、訂單)
    public string? OrderType { get; set; } = string.Empty;
    //單號
    public string? OrderNo { get; set; }
    //申請人
    public string? Requester { get; set; }
    //總金額
    public decimal? Amount { get; set; }
    //幣別
    public string? Currency { get; set; }
    //關係者類型(供應商、客戶)
    public string? PartnerType { get; set; } = "Customer";
    //供應商\客戶
    public string? Partner { get; set; }
    //公司
    public string? Company { get; set; }
    //單據連結
    public string? Url { get; set; }
}
public record InventoryApprovalTemplateDto : ApprovalTemplateDto
{
    //訂單日期
    public DateTime OrderDate { get; set; }
    //倉庫
    public string? Warehouse { get; set; }
    //調入倉庫
    public string? TargetWarehouse { get; set; }
}
