using System;

namespace VelriRix.Business.AutoCount
{
    public class ARPaymentDetails
    {
        public string DocType { get; set; }
        public string DocNo { get; set; }
        /// <summary>
        /// Nullable, so an unset key stays distinct from a key of zero.
        /// </summary>
        public long? DocKey { get; set; }
        public decimal Amount { get; set; }
        public DateTime? KnockOffDate { get; set; }
    }
    
}
