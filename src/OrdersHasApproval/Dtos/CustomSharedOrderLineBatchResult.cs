/*
 * Describes one batch or serial allocation on an order line, with its quantity, codes and expiry.
 */
using System;

namespace CustomSharedLib.OrdersHasApproval.Dtos
{
    public  record CustomSharedOrderLineBatchResult
    {
        public Guid Id { get; set; }
        public Guid? ParentItemId { get; set; }
        public Guid BatchId { get; set; }
        /// <summary>
        /// Held as a double, so fractional quantities are allowed.
        /// </summary>
        public double Qty { get; set; }         
        /// <summary>
        /// New instances start enabled unless set otherwise.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        public string? Notes { get; set; }
        public bool? IsSerial { get; set; }
        public string? SerialNo { get; set; }
        public string? BatchCode { get; set; }
        public string? BatchNo { get; set; }
        public string? BPLot { get; set; }
        public DateTime? ExpireDate { get; set; }
    }
}
