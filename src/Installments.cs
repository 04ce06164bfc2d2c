/*
 * Declares plain data holders for installments: options with a base URL and a 20-second default
 * timeout, the fields of one installment with a raw dictionary, and the result of an attach call.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TalmeLia.Sdk
{
    public class InstallmentsOptions
    {
        public string BaseUrl { get; set; }
        public int TimeoutSeconds { get; set; } = 20;
    }

    public class Installment
    {
        public long InstallmentId { get; set; }
        public string PlanNumber { get; set; }
        public int Sequence { get; set; }
        public string DueDate { get; set; }
        /// <summary>
        /// Money amounts are kept as strings, as are DueDate and Status; nothing in these types
        /// converts or checks them.
        /// </summary>
        public string Amount { get; set; }
        public string PaidAmount { get; set; }
        public string PenaltyAmount { get; set; }
        public string Status { get; set; }
        public string PayableAmount { get; set; }
        public string PenaltyOutstanding { get; set; }
        public bool CollectPenalty { get; set; }
        public Dictionary<string, object> Raw { get; set; }
    }

    public class AttachResult
    {
        public long InstallmentId { get; set; }
        public string Status { get; set; }
        public bool Attached { get; set; }
        public Dictionary<string, object> Installment { get; set; }
        public JsonElement Raw { get; set; }
    }
}
