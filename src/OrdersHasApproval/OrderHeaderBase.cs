/*
 * Defines the shared header fields of an order as an abstract Entity Framework Core record that
 * derives from HasApproval and implements IAbstractionOrderHeader. Data annotations mark required
 * values and cap string lengths, and an index is declared on OrderNo. Besides the stored fields it
 * exposes FullNo, which is computed from Series and OrderNo on every read and has no column.
 */
using CustomSharedLib.Configurations;
using CustomSharedLib.OrdersHasApproval.Models;
using BuildingBlocks.ServiceContracts.AttrsHelpers;
using BuildingBlocks.ServiceContracts.IntegrationEvents.CustomSharedLib.Abstractions;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Nodes;

namespace CustomSharedLib.OrdersHasApproval
{
    /// <summary>
    /// EF Core builds this index as non-unique by default, since IsUnique is not set here.
    /// </summary>
    [Index(nameof(OrderNo))]

    public abstract record OrderHeaderBase : HasApproval
        , IAbstractionOrderHeader
    {

        [Required]
        [MaxLength(255)]
        public string SeriesId { get; set; }
        /// <summary>
        /// Series, not SeriesId, is the value that goes into FullNo.
        /// </summary>
        [Required]
        [IsLookup(false)]
        [MaxLength(255)]
        public string Series { get; set; }


        /// <summary>
        /// OrderNo is the second input to FullNo, so changing it changes FullNo on the next read.
        /// </summary>
        [Required]
        [Searchable]
        [IsLookup(false)]
        [FieldSqlUnique]
        [MaxLength(255)]
        public string OrderNo { get; set; }


        /// <summary>
        /// Each read creates a new CustomModelHelper and joins Series and OrderNo. The empty setter
        /// discards any assigned value, so FullNo always reflects the current two fields.
        /// </summary>
        [NotMapped]
        [Searchable]
        [IsLookup(true)]
        public virtual string FullNo { 
            get
            {
                 return new CustomModelHelper().getFullNo(this.Series,this.OrderNo);   
            }set { }
        }


        [MaxLength(255)]
        public virtual string? SourceModule { get; set; }
        [MaxLength(255)]
        public virtual string? SourceDocCode { get; set; }
        public virtual int? SourceDocumentId { get; set; }
        [MaxLength(255)]
        public virtual string? SourceRecordId { get; set; }
        [MaxLength(255)]
        public virtual string? SourceRecordNo { get; set; }
        [Required]
        [MaxLength(255)]
        public string PaymentTermsId { get; set; }
        [Required]
        [MaxLength(255)]
        public string DeliveryTermsId { get; set; }
        [IsLookup(false)]
        public DateTime OrderDate { get; set; }
        public DateTime? SchedualDate { get; set; }
        [MaxLength(255)]
        public String? Notes { get; set; }
        [MaxLength(255)]
        public String? Reference { get; set; }
        [MaxLength(255)]
        public String? Reference2 { get; set; }

        /// <summary>
        /// This record gives CustomFields no initializer, so it is null until something assigns it.
        /// </summary>
        public Dictionary<string, string> CustomFields { get; set; }


        /// <summary>
        /// Warehouse and location references are nullable Guids, while their matching Code fields
        /// below are strings capped at 250 rather than 255.
        /// </summary>
        public virtual Guid? WarehouseId { get; set; }

        public virtual Guid? LocationId { get; set; }

        public virtual Guid? TargetWarehouseId { get; set; }
        public virtual Guid? TargetLocationId { get; set; }

        [MaxLength(255)]
        public virtual String? TermsAndConditions { get; set; }
        [MaxLength(511)]
        public String? CorrelationalId { get; set; }

        [MaxLength(255)]
        public virtual String? RepresintativeId { get; set; }
        public int? PaymentTermNumberOfDays { get; set; }

        [MaxLength(255)]
        public virtual String? RepresintativeCode { get; set; }

        [MaxLength(250)]
        public virtual String? WarehouseCode { get; set; }

        [MaxLength(250)]
        public virtual String? LocationCode { get; set; }
        [MaxLength(250)]
        public virtual String? TargetWarehouseCode { get; set; }
        [MaxLength(250)]
        public virtual String? TargetLocationCode { get; set; }
        [MaxLength(250)]
        public virtual String? PaymentTermCode { get; set; }
        [MaxLength(250)]
        public virtual String? DeliveryTermCode { get; set; }
        public int? Prints { get; set; }


        [MaxLength(128)]
        public string? ApproveDefinitionId { get; set; } = null;
    }
}
