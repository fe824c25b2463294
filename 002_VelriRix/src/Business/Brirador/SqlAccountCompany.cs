using FirebirdSql.Data.FirebirdClient;
using Brirador.ModuleSources.Databases;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// A SQL Account company found on this PC.
    /// </summary>
    public sealed class SqlAccountCompany
    {
        /// <summary>Which Firebird database holds it</summary>
        public DatabaseRef Database { get; set; }

        /// <summary>the project's group file; null for a personal company</summary>
        public string GroupFile { get; set; }

        /// <summary>True: a personal company rather than one of a project</summary>
        public bool Standalone { get; set; }

        /// <summary>the Firebird user it is read with</summary>
        public string User { get; set; }
    }
}
