/*
 * Command to update one approval matrix entry, found by its required Id; every other value is
 * nullable, and the command yields an ApprovalMatrixResult.
 */
using BuildingBlocks.Core.CQRS;
using System.ComponentModel.DataAnnotations;

namespace CustomSharedLib.ApprovalMatrixIntegration.Features.UpdatingApprovalMatrix.V1;

public record UpdateApprovalMatrix(
    [Required] Guid Id,
    string? ApprovalDefinitionId,//審核類別Id(可為空值)
    double? amount,//金額
    string? Notes,//備註
    string? Subject,//標題
    string? Details,//描述
    string? Url,//連結
    bool? isEnabled//啟用
) : ICommand<ApprovalMatrixResult>;
