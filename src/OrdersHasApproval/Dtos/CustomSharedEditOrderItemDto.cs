/*
 * Three plain records describe an edited order line: one holds its item, quantity, unit, warehouse
 * and location references, one holds its price, discount and VAT values, and a third nests one of
 * each together with its own field dictionary. No member has logic or validation.
 */
using Ardalis.GuardClauses;
using Mapster;
using Microsoft.AspNetCore.Http;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;

namespace CustomSharedLib.OrdersHasApproval.Dtos
{
	  public record CustomSharedEditOrderItemDto
	  {
		    public Guid? Id { get; set; }
		    public Guid? orderId { get; set; }
		    public Guid? ItemId { get; set; }
		    public int? LineNo { get; set; }
		    public string? ItemDesc { get; set; }

		    public double? Qty { get; set; }
		    public Guid? UnitId { get; set; }
		    public double? UnitFactor { get; set; }
		    public Guid? WarehouseId { get; set; }
		    public Guid? TargetWarehouseId { get; set; }

		    public Guid? LocationId { get; set; }
		    public Guid? TargetLocationId { get; set; }
		    public DateTime? SchedualDate { get; set; }

		    /// <summary>
		    /// These code strings sit beside the Guid references above, and nothing here keeps a
		    /// code and its Guid in step.
		    /// </summary>
		    public string? ItemCode { get; set; }
		    public string? UnitCode { get; set; }
		    public string? WarehouseCode { get; set; }
		    public string? LocationCode { get; set; }
		    public string? TargetWarehouseCode { get; set; }
		    public string? TargetLocationCode { get; set; }

		    public string? CorrelationalId { get; set; }
		    public Dictionary<string, string>? CustomFields { get; set; }
		    public Dictionary<string, string>? SpecificFields { get; set; }

	  }


	  public record CustomSharedEditOrderItemAmountDto
	  {


		    /// <summary>
		    /// Both discount fields start at 0 rather than null, while the VAT and price fields
		    /// start as null.
		    /// </summary>
		    public double? DiscountPercent { get; set; } = 0;


		    public decimal? DiscountAmount { get; set; } = 0;

		    public string? VatCodeId { get; set; }

		    public double? VatPercent { get; set; }

		    public decimal? VatAmount { get; set; }

		    public decimal? Amount { get; set; }

		    public decimal? Price { get; set; }

		    public Guid? PriceUnitId { get; set; }

		    public double? PriceUnitFactor { get; set; }


		    public string? VatCode { get; set; }

		    public string? PriceUnitCode { get; set; }
	  }



	  public record CustomSharedEditOrderItemWithAmountDto
	  {
		    /// <summary>
		    /// Neither nested record has an initializer, so both start as null until set.
		    /// </summary>
		    public CustomSharedEditOrderItemDto CommonReq { get; set; }
		    public CustomSharedEditOrderItemAmountDto AmountDetials { get; set; }
		    /// <summary>
		    /// This dictionary is separate from CommonReq.SpecificFields, and the record does not
		    /// merge or copy between the two.
		    /// </summary>
		    public Dictionary<string, string>? SpecificFields { get; set; }
	  }


}
