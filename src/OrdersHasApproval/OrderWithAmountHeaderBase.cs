/*
 * Defines an order header record that adds currency, tax, totals, discount, due date, inventory,
 * recurrence and return fields to the shared order header, plus a validation step. Validate reads
 * only CurrencyId and ExchangeRate and throws ValidationException when a currency is set without a
 * positive rate, so it should run after both values are assigned.
 */
using BuildingBlocks.Core.Model;
using BuildingBlocks.Exceptions;
using CustomSharedLib.Configurations;
using CustomSharedLib.OrdersHasApproval.Contracts;
using System.ComponentModel.DataAnnotations;

namespace CustomSharedLib.OrdersHasApproval
{
    public record OrderWithAmountHeaderBase : OrderHeaderBase, ICommonOrderHeaderWithAmount
    {

        [MaxLength(255)]
        [IsLookup(false)]
        public virtual string? CurrencyId { get; set; }
        /// <summary>
        /// Defaults to 1.0, so a header that sets CurrencyId but never assigns a rate still passes
        /// Validate.
        /// </summary>
        public virtual double ExchangeRate { get; set; } = 1.0;

        public virtual bool? IsInclusiveTax { get; set; }

        public virtual decimal? TaxTotal { get;set; }

        public virtual decimal? SubTotal { get; set; }

        public virtual decimal? TotalAmount { get; set; }


        public virtual bool? DiscountAsOrderLevel { get; set; }
        public virtual bool? IsPercentageDiscount { get; set; }
        public virtual double? DiscountPercent { get; set; }
        public virtual decimal? DiscountTotal { get; set; }
        public virtual DateTime? DueDate { get;set; }


        public virtual bool? HasInventoryProcess { get; set; }

        public virtual bool? FullInventoryProcess { get; set; }

        public virtual bool? IsRecurring { get; set; }

        public virtual DateTime? StartRecurring { get; set; }

        public virtual DateTime? EndRecurring { get; set; }

        public virtual Guid? RecurringProfileId { get; set; }

        public virtual int? DaysCount { get; set; }
        public virtual DateTime? NextExecution { get; set; }

        public virtual bool? IsReturnOrder { get; set; }

        /// <summary>
        /// The attribute ties both visibility and RequiredWhen to IsReturnOrder being True, while
        /// the two reference fields below set RequiredWhen to the literal False.
        /// </summary>
        [MaxLength(255)]
        [CustomModelField(enumDataType: Enums.EnumDataTypes.Text, extraCss: "IsReturnOrder=True", renderVisitableExpression: nameof(IsReturnOrder) + "=True", RequiredWhen = nameof(IsReturnOrder) + "=True", IsSpecificField = false)]
        public virtual string? ReturnReason { get; set; }

        [MaxLength(255)]
        [CustomModelField(enumDataType: Enums.EnumDataTypes.Text, extraCss: "IsReturnOrder=True", renderVisitableExpression: nameof(IsReturnOrder) + "=True", RequiredWhen = "False", IsSpecificField = false)]
        public virtual string? ReturnReference { get; set; }
        [CustomModelField(enumDataType: Enums.EnumDataTypes.Guid, extraCss: "IsReturnOrder=True", renderVisitableExpression: nameof(IsReturnOrder) + "=True", RequiredWhen = "False", IsSpecificField = false)]
        public virtual Guid? ReturnReferenceId { get; set; }

        [MaxLength(250)]
        public string? CurrencyCode { get; set; }

        public void Validate(OrdrTypeDetails ordrTypeDetails)
        {
            // A null, empty or whitespace CurrencyId skips the rate check entirely, so a rate of 0
            // or below is accepted in that case.
            if (!string.IsNullOrWhiteSpace(CurrencyId))
            {
                // With a non-blank CurrencyId, a rate of 0.0 or -2.5 throws, while 0.01 passes.
                if (this.ExchangeRate <= 0.0) 
                {
                    throw new ValidationException("Invalid currency exchange rate");
                }
            }
        }
    }
}
