/*
 * Mutable record describing one order line: the item, its quantities, and source and target
 * warehouse and location, with most references held as a Guid identifier plus a matching code
 * string. It also carries free-form key-value fields and the line's batch entries.
 */
namespace CustomSharedLib.OrdersHasApproval.Dtos;

public record SharedOrderItemResult
{
        public Guid Id { get; set; }
        public Guid OrderId { get; set; }
        public Guid ItemId { get; set; }
        public int LineNo { get; set; }
        public string ItemDesc { get; set; }        
        public double? Qty { get; set; }
        /// <summary>
        /// Nullable Guid references default to null, so a line need not name a unit, warehouse,
        /// location or batch.
        /// </summary>
        public Guid? UnitId { get; set; }
        public double? UnitFactor { get; set; }
        public Guid? WarehouseId { get; set; }
        public Guid? TargetWarehouseId { get; set; }
        public Guid? LocationId { get; set; }
        public Guid? TargetLocationId { get; set; }
        public DateTime? SchedualDate { get; set; }
        public Guid? BatchId { get; set; }
        public double? DemandQty { get; set; }
        public double? OrderQty { get; set; }

        public double? ProcessedQty { get; set; }

        public string CorrelationalId { get; set; }

        /// <summary>
        /// Unlike the other references, the department identifier is a string rather than a Guid.
        /// </summary>
        public string DepartmentId { get; set; }

        public string DepartmentCode { get; set; }

        public string ItemCode { get; set; }

        public string UnitCode { get; set; }

        public string WarehouseCode { get; set; }

        public string TargetWarehouseCode { get; set; }

        public string LocationCode { get; set; }

        public string TargetLocationCode { get; set; }
        public string BatchCode { get; set; }
        /// <summary>
        /// Neither dictionary has an initializer, so both are null until assigned and must be
        /// checked before indexing.
        /// </summary>
        public Dictionary<string, string> SpecificFields { get; set; }
        public Dictionary<string, string> CustomFields { get; set; }
       /// <summary>
       /// The batch list is also null by default rather than empty.
       /// </summary>
       public List<CustomSharedOrderLineBatchResult> ItemBatches { get; set; }
}
