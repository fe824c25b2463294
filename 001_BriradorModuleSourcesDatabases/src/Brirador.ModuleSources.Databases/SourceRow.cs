using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>
    /// Engine-independent relational record. Workitem columns populate
    /// top-level roots; Fields is the embedded JObject holding the remaining
    /// canonical fields.
    /// </summary>
    public sealed class SourceRow
    {
        public string Key { get; set; }
        public string DocumentId { get; set; }
        public string Title { get; set; }
        public DateTime? Date { get; set; }
        /// <summary>
        /// Starts as an empty object, though a caller may still assign null.
        /// </summary>
        public JObject Fields { get; set; } = new JObject();
        /// <summary>
        /// Keys compare ignoring case, so names differing only in casing share one entry; the
        /// dictionary itself is never replaced, only filled.
        /// </summary>
        public Dictionary<string, object> JoinValues { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public DateTime? CreatedDate { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? LastChangeDate { get; set; }
        public string LastChangeBy { get; set; }
        public string StateId { get; set; }
        public string StateName { get; set; }
    }
}
