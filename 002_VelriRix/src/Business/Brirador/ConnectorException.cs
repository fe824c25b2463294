using System;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// An error the connector reports to its server rather than a stack trace: its
    /// machine-readable kind and message, optionally naming the column and the document
    /// number it concerns.
    /// </summary>
    public sealed class ConnectorException : Exception
    {
        public ConnectorException(string kind, string message, string column = null, string docNo = null)
            : base(message)
        {
            Kind = kind;
            Column = column;
            DocNo = docNo;
        }

        public string Kind { get; }
        public string Column { get; }
        public string DocNo { get; }

        public JObject ToErrorJson()
        {
            var result = new JObject { ["kind"] = Kind, ["message"] = Message };
            if (!string.IsNullOrEmpty(Column)) result["column"] = Column;
            if (!string.IsNullOrEmpty(DocNo)) result["docNo"] = DocNo;
            return result;
        }
    }
}
