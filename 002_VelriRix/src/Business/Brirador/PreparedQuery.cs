using System.Collections.Generic;
using System.Data.SqlClient;

namespace VelriRix.Business.Brirador
{
    /// <summary>A read the agent will run: SQL text and bound parameters only.</summary>
    public sealed class PreparedQuery
    {
        public string Sql { get; set; }
        public List<SqlParameter> Parameters { get; set; }
        public int CommandTimeoutSeconds { get; set; }
        public int MaxRows { get; set; }
    }
}
