/*
 * Entity stored in tblApprovalModels that links a module, model and document code to an approval
 * definition, with subject, details, link, notes, amount and an enabled flag. Strings start empty
 * and IsEnabled starts true, so a record made with the parameterless constructor is a blank
 * enabled entry.
 */
using BuildingBlocks.Core.Model;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CustomSharedLib.Configurations;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Text.Json.Serialization;

namespace CustomSharedLib.ApprovalMatrixIntegration.Models;

/// <summary>
/// The unique index allows each combination of ModelName, DocCode and ApprovalDefinitionId only
/// once, so a second row with the same three values is rejected by the database.
/// </summary>
[Table("tblApprovalModels")]
[DocCode("ApprovalModels")]
[DocDescription("ApprovalModels")]
[Index(nameof(ModelName), nameof(DocCode), nameof(ApprovalDefinitionId), IsUnique = true)]
public record ApprovalModels : CustomParentModel
{
    [MaxLength(100)]
    public string? ModuleName { get; set; } = string.Empty;
    [MaxLength(100)]
    public string? ModelName { get; set; } = string.Empty;
    [MaxLength(100)]
    public string? DocCode { get; set; } = string.Empty;
    [MaxLength(255)]
    public string? ApprovalDefinitionId { get; set; } = string.Empty;
    [MaxLength(255)]
    public string? Subject { get; set; } = string.Empty;
    public string? Details { get; set; } = string.Empty;
    public string? Url { get; set; } = string.Empty;
    [MaxLength(255)]
    public string? Notes { get; set; } = string.Empty;
    public double Amount { get; set; } = new double();
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Only Subject and Details fall back to empty strings on null; the other strings are assigned
    /// exactly as passed.
    /// </summary>
    public ApprovalModels(string moduleName, string modelName, string docCode, string approvalDefinitionId, string? subject, string? details, string url, double amount, string notes, bool isEnabled = true)
    {
        Url = url;
        ModuleName = moduleName;
        ModelName = modelName;
        ApprovalDefinitionId = approvalDefinitionId;
        Subject = subject ?? "";
        Details = details ?? "";
        Notes = notes;
        DocCode = docCode;
        Amount = amount;
        IsEnabled = isEnabled;
    }
    public ApprovalModels() : base() { }
}
