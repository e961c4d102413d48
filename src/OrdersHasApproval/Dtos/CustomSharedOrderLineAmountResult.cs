/*
 * Mutable record carrying a single order line's pricing figures, with VAT and price-unit
 * references given both as identifiers and as codes.
 */
namespace CustomSharedLib.OrdersHasApproval.Dtos;

public record CustomSharedOrderLineAmountResult
{
        /// <summary>
        /// Only the two discount fields start at zero, so a missing discount reads as 0 while the
        /// VAT, price and amount fields stay null until set.
        /// </summary>
        public double? DiscountPercent { get; set; } =0;
        public decimal? DiscountAmount { get; set; }=0;
        public string VatCodeId { get; set; }
        public double? VatPercent { get; set; }
        public decimal? VatAmount { get; set; }
        public decimal? Amount { get; set; }
        public decimal? Price { get; set; }
        public decimal? NetPrice { get; set; }
        public string PriceUnitId { get; set; }
        public double? PriceUnitFactor { get; set; }

        public string VatCode { get; set; }
        public string PriceUnitCode { get; set; }
}
