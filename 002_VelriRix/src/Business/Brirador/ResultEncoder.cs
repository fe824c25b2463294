using System.Data.Common;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>Result sets as the wire carries them: columns with their type names, rows of encoded values.</summary>
    public static class ResultEncoder
    {
        /// <summary>Every result set of the reader; past <paramref name="maxRows"/> rows in all, the read is refused.</summary>
        public static async Task<JObject> ReadAllAsync(DbDataReader reader, int maxRows, CancellationToken cancellationToken)
        {
            var sets = new JArray();
            long rows = 0;
            do
            {
                var count = reader.FieldCount;
                if (count == 0) continue;
                var columns = new JArray();
                for (var i = 0; i < count; i++)
                {
                    columns.Add(new JObject { ["name"] = reader.GetName(i), ["type"] = ValueCodec.TypeName(reader.GetFieldType(i)) });
                }
                var data = new JArray();
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    if (++rows > maxRows)
                    {
                        throw new ConnectorException("policy", "The result has more than " + maxRows.ToString(CultureInfo.InvariantCulture) + " rows.");
                    }
                    var row = new JArray();
                    for (var i = 0; i < count; i++)
                    {
                        row.Add(ValueCodec.Encode(reader.GetValue(i)));
                    }
                    data.Add(row);
                }
                sets.Add(new JObject { ["columns"] = columns, ["rows"] = data });
            }
            while (await reader.NextResultAsync(cancellationToken).ConfigureAwait(false));
            return new JObject { ["resultSets"] = sets };
        }
    }
}
