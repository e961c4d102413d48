/*
 * Carries an order header's supplier, customer, department, adjustment reason and a state result
 * typed by TEntity, on top of OrderHeaderBase.
 */
using System;
using System.Collections.Generic;

namespace CustomSharedLib.OrdersHasApproval.Dtos
{
    public record CustomSharedOrderHeaderResult<TEntity> : OrderHeaderBase
    {
        public string? SupplierId { get; set; } 
        public string? CustomerId { get; set; } 
        public string? DepartmentId { get; set; } 
        public Guid? AdjustmentReasonId { get; set; }
        /// <summary>
        /// Only forwards to the base property, so both names read and write the same value.
        /// </summary>
        public override string? ApprovalInstanceId { get => base.ApprovalInstanceId; set => base.ApprovalInstanceId = value; } 
        public OrderStateResultDto<TEntity>? StateRes { get; set; }
        /// <summary>
        /// Starts as an empty dictionary rather than null.
        /// </summary>
        public Dictionary<string, string>? SpecificFields { get; set; } = new ();
    }
}
