using System.Collections.Generic;

namespace VelriRix.Business.Brirador
{
    /// <summary>The tables a probe will describe, split by whether their values are shared.</summary>
    public sealed class PreparedProbe
    {
        public List<string> Tables { get; set; }
        /// <summary>
        /// Names marked not shared. They are only echoed back in the result; their columns are
        /// never read.
        /// </summary>
        public List<string> NotShared { get; set; }
    }
}
