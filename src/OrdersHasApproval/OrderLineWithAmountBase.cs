/*
 * Defines an order line record that adds pricing, discount, VAT and target warehouse fields to the
 * base line. It derives a total from Amount plus VAT and checks the declared string length limits
 * at runtime through reflection. Nothing in the record calls Validate, so callers must.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using BuildingBlocks.Exceptions;
using BuildingBlocks.ServiceContracts.IntegrationEvents.CustomSharedLib.Abstractions;

namespace CustomSharedLib.OrdersHasApproval;

public record OrderLineWithAmountBase : OrderLineBase, IAbstractionOrderLineWithAmount
{
    public virtual decimal Price { get; set; }
    public virtual decimal NetPrice { get; set; }
    public virtual Guid? PriceUnitId { get; set; }
    public virtual double? PriceUnitFactor { get; set; }
    public virtual decimal Amount { get; set; }
    public virtual double? DiscountPercent { get; set; } = 0;
    public virtual decimal? DiscountAmount { get; set; } = 0;
    [MaxLength(255)]
    public virtual string? VatCodeId { get; set; }
    public virtual double? VatPercent { get; set; }
    public virtual decimal? VatAmount { get; set; }
    /// <summary>
    /// Computed on each read, not stored; a null VatAmount counts as zero, so Amount 100 with no
    /// VAT gives 100.
    /// </summary>
    public virtual decimal? TotalAmount => Amount + (VatAmount ?? 0);
    public override DateTime? SchedualDate { get; set; }
    public override double? ProcessedQty { get; set; }
    public virtual Guid? TargetWarehouseId { get; set; }
    public virtual Guid? TargetLocationId { get; set; }
    [StringLength(255)]
    public virtual string? TargetWarehouseCode { get; set; }
    [StringLength(255)]
    public virtual string? TargetLocationCode { get; set; }
    [StringLength(255)]
    public virtual string? VatCode { get; set; }
    [StringLength(255)]
    public virtual string? PriceUnitCode { get; set; }
    public void Validate()
    {
        // GetType returns the runtime type, so length attributes declared on derived records are
        // checked too.
        PropertyInfo[] properties = GetType().GetProperties();

        foreach (var property in properties)
        {
            // Get the MaxLength or StringLength attribute if it exists
            var maxLength = property.GetCustomAttribute<MaxLengthAttribute>()?.Length ?? property.GetCustomAttribute<StringLengthAttribute>()?.MaximumLength;

            // Properties with neither attribute are skipped.
            if (maxLength != null)
            {
                // Null values pass.
                var value = property.GetValue(this)?.ToString();

                // validate the length
                if (value != null && value.Length > maxLength)
                {
                    // Stops at the first property that is too long, so later ones are not
                    // reported.
                    throw new ValidationException($"Property {property.Name} exceeds maximum length of {maxLength}");
                }
            }
        }
    }

}
