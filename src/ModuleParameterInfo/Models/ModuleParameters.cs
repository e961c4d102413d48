/*
 * Defines the EF Core entity for one module parameter row: its category, data type, text, default
 * and current values, numeric bounds, options and custom fields. The unique index on ParamId makes
 * the database reject a second row with the same key, and a row-version column guards against
 * concurrent updates overwriting each other.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using App.Grpc.Protobuf.Common.v1.DTO;
using BuildingBlocks.Core.Model;
using CustomSharedLib.ModuleParameterInfo.Enums;
using Microsoft.EntityFrameworkCore;

namespace CustomSharedLib.ModuleParameterInfo.Models;
/// <summary>
/// Represents a module parameter entity for storing configuration variables like file paths,
/// connection strings, or simple XML data in string format.
/// </summary>
[Table("tblModuleParameters")]
[Index(nameof(ParamId), IsUnique = true)]
public record ModuleParameters : Aggregate<Guid>, BuildingBlocks.ServiceContracts.IHasCustomFields, BuildingBlocks.Persistence.Aggrrgators.IHasCustomFields
{
    public ModuleParameters()
    {
        // Starting with an empty set keeps the options navigation non-null on new instances, so
        // callers can add options before saving.
        ParameterOptions = new HashSet<ModuleParameterOptions>();
    }

    public Guid CategoryId { get; set; }

    [MaxLength(20)]
    public string Datatype { get; set; }

    [MaxLength(255)]
    public string ParamId { get; set; }

    [MaxLength(100)]
    public string ParamText { get; set; }

    [MaxLength(255)]
    public string ParamHint { get; set; }

    [MaxLength(1000)]
    public string DefaultValue { get; set; }

    [MaxLength(1000)]
    public string TheValue { get; set; }

    public double? MinValue { get; set; }

    public double? MaxValue { get; set; }

    public bool CanChange { get; set; } = true;

    [MaxLength(30)]
    public string OptionSourceDocType { get; set; }

    public int SortNo { get; set; } = 1;

    /// <summary>
    /// EF Core treats this as a concurrency token, so an update fails with a concurrency exception
    /// if the stored version changed after the row was loaded.
    /// </summary>
    [Timestamp]
    public byte[] CurrentVersion { get; set; }

    [MaxLength(30)]
    public virtual string ValidationLevel { get; set; }

    public ParameterLevel ParameterLevel { get; set; }

    [MaxLength(255)]
    public string ParentParamId { get; set; }

    [MaxLength(255)]
    public string LookupSource { get; set; }

    /// <summary>
    /// Although nullable, new instances start as true, so null comes only from explicit assignment
    /// or stored data.
    /// </summary>
    public bool? IsEnabled { get; set; } = true;

    public ICollection<ModuleParameterOptions> ParameterOptions { get; set; }

    public Dictionary<string, string> CustomFields { get; set; }

    public Dictionary<string, CommonPropFilterItemDto> LookupFilters { get; set; }
}
