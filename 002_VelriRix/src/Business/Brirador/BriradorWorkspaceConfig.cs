using System.Collections.Generic;
using System.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>One Brirador workspace as the connector holds it - its id, its display name, the
    /// connector's sharing key for that workspace, which tables the workspace is allowed to read,
    /// and - for a Company connection that is tied to a specific book - which company book that is.</summary>
    public sealed class BriradorWorkspaceConfig
    {
        /// <summary>The workspace id.</summary>
        public string WorkspaceId { get; set; }
        /// <summary>The workspace name, as shown where the workspaces are listed.</summary>
        public string WorkspaceName { get; set; }
        public string BaseUrl { get; set; }
        /// <summary>The connector's own sharing key for this workspace.</summary>
        public string Token { get; set; }
        /// <summary>The connection type - erp, tabular, database, folder, document, api, mail, ...</summary>
        public string Kind { get; set; }
        /// <summary>The book a Company (AutoCount ERP) connection is tied to - which SQL Server
        /// instance it lives on and its own database name. Null for a workspace without that tie.</summary>
        public BookRef Book { get; set; }
        /// <summary>The logins the chosen book is reached and written with. Null when only the
        /// default sign-in is used.</summary>
        public BookLogin BookLogin { get; set; }
        /// <summary>When Brirador joined the workspace (UTC).</summary>
        public string JoinedUtc { get; set; }
        /// <summary>Is this workspace allowed to save documents into AutoCount?</summary>
        public bool AllowWrites { get; set; }
        // The table names as stored; ReadTables is the canonical lookup built from them.
        public List<string> ReadTableNames { get; set; }
        /// <summary>
        /// This is derived from ReadTableNames each time it is read. To change which tables are
        /// allowed, change ReadTableNames.
        /// </summary>
        public HashSet<string> ReadTables { get { return SharedTables.Canonical(ReadTableNames); } }
        /// <summary>True when this workspace came from the pre-workspace connector config.</summary>
        public bool Legacy { get; set; }
        /// <summary>Database workspaces: the external databases shared to this workspace. Null
        /// outside the database type.</summary>
        public List<DatabaseRef> Databases { get; set; }

        /// <summary>
        /// This is an exact, case-sensitive match, so "Database" is not treated as the database
        /// type.
        /// </summary>
        public bool IsDatabaseKind { get { return Kind == "database"; } }
        /// <summary>
        /// A blank name falls back to the id. For example, WorkspaceId "w1" with no name shows as
        /// "workspace w1".
        /// </summary>
        public string Label { get { return !string.IsNullOrWhiteSpace(WorkspaceName) ? WorkspaceName : "workspace " + WorkspaceId; } }
    }
}
