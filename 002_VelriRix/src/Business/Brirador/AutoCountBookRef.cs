using System;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>A specific company book on a SQL Server instance - identified by the book's own
    /// database name. This is what an AutoCount-file Company connection is narrowed to.</summary>
    public sealed class BookRef
    {
        public string Server { get; set; }
        public string Database { get; set; }
        /// <summary>The company name recorded in the book, just for display. Optional.</summary>
        public string Company { get; set; }
        /// <summary>Which AutoCount version wrote the book, when the connector knows. Optional.</summary>
        public string AutoCountVersion { get; set; }

        public string DisplayName
        {
            get { return string.IsNullOrWhiteSpace(Company) ? Database : Company; }
        }

        /// <summary>Is this the same book as the given server + database? The two spellings of a
        /// machine (this PC as dot, (local) or localhost) count as the same; the SQL Server
        /// instance is otherwise compared exactly.</summary>
        public bool Matches(string server, string database)
        {
            return string.Equals((Database ?? string.Empty).Trim(), (database ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(NormalizeServer(Server), NormalizeServer(server), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>This PC's spellings of itself boil down to one - dot, "(local)", localhost,
        /// the machine's name, and 127.0.0.1, with any "tcp:" prefix dropped and any named instance left on.</summary>
        public static string NormalizeServer(string server)
        {
            string name = (server ?? string.Empty).Trim();
            if (name.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)) name = name.Substring(4);
            int backslash = name.IndexOf('\\');
            string host = backslash < 0 ? name : name.Substring(0, backslash);
            string instance = backslash < 0 ? string.Empty : name.Substring(backslash);
            if (host == "." || host.Equals("(local)", StringComparison.OrdinalIgnoreCase)
                || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || host == "127.0.0.1" || host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                host = "(this pc)";
            return host + instance;
        }

        /// <summary>The book as JSON. The company and AutoCount version are left out
        /// when they are not known.</summary>
        public JObject ToJson()
        {
            var json = new JObject
            {
                ["server"] = Server,
                ["database"] = Database
            };
            if (!string.IsNullOrWhiteSpace(Company)) json["company"] = Company;
            if (!string.IsNullOrWhiteSpace(AutoCountVersion)) json["autocountVersion"] = AutoCountVersion;
            return json;
        }

        public static BookRef FromJson(JObject json)
        {
            if (json == null) return null;
            var server = json["server"]?.Type == JTokenType.String ? ((string)json["server"]).Trim() : null;
            var database = json["database"]?.Type == JTokenType.String ? ((string)json["database"]).Trim() : null;
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(database)) return null;
            return new BookRef
            {
                Server = server,
                Database = database,
                Company = json["company"]?.Type == JTokenType.String ? (string)json["company"] : null,
                AutoCountVersion = json["autocountVersion"]?.Type == JTokenType.String ? (string)json["autocountVersion"] : null
            };
        }
    }
}
