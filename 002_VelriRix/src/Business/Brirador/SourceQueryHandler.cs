using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// source.query: one read-only script on the connection's SQL Server, checked by the guard against
    /// the shared allowlist, run with bound parameters in a transaction that is always rolled back.
    /// </summary>
    public sealed class SourceQueryHandler
    {
        public const int DefaultCommandTimeoutSeconds = 30;
        public const int MaxCommandTimeoutSeconds = 300;
        public const int DefaultMaxRows = 5000;
        public const int MaxRows = 100000;

        /// <summary>How many queries run at once on this PC.</summary>
        public static readonly SemaphoreSlim Slots = new SemaphoreSlim(4, 4);

        /// <summary>Checks a query before it waits for a slot: policy, guard, shared tables, parameters.</summary>
        public static PreparedQuery Prepare(BriradorConnectionConfig connection, JObject body)
        {
            if (!connection.SupportsSourceQuery)
            {
                throw new ConnectorException("policy", "source.query is not configured for this connection.");
            }
            if (body == null)
            {
                throw new ConnectorException("validation", "source.query requires a body.");
            }
            var sql = body["sql"] != null && body["sql"].Type == JTokenType.String ? (string)body["sql"] : null;
            var refusal = SqlGuard.Evaluate(sql, connection.Tables);
            if (refusal != null)
            {
                // A script that reads only allowlisted tables, some of them not shared here, is refused as not shared.
                if (connection.NotShared.Count > 0 && SqlGuard.Evaluate(sql, connection.Tables.Union(connection.NotShared).ToList()) == null)
                {
                    throw new ConnectorException("notShared", "This data is not shared from the PC: the Brirador Connector's owner has not ticked a table it reads.");
                }
                throw new ConnectorException("policy", refusal);
            }
            return new PreparedQuery
            {
                Sql = sql,
                Parameters = ValueCodec.DecodeParameters(body["parameters"]),
                CommandTimeoutSeconds = Bounded(body["commandTimeoutSeconds"], DefaultCommandTimeoutSeconds, MaxCommandTimeoutSeconds),
                MaxRows = Bounded(body["maxRows"], DefaultMaxRows, MaxRows)
            };
        }

        private static int Bounded(JToken token, int fallback, int max)
        {
            if (token == null || token.Type == JTokenType.Null) return fallback;
            if (token.Type != JTokenType.Integer || (long)token <= 0)
            {
                throw new ConnectorException("validation", "Expected a positive whole number.");
            }
            return (int)Math.Min((long)token, max);
        }

        public async Task<JObject> ExecuteAsync(BriradorConnectionConfig connection, PreparedQuery query, CancellationToken cancellationToken)
        {
            try
            {
                using (var sql = new SqlConnection(connection.SqlConnectionString))
                {
                    await sql.OpenAsync(cancellationToken).ConfigureAwait(false);
                    using (var transaction = sql.BeginTransaction(IsolationLevel.ReadCommitted))
                    using (var command = new SqlCommand(query.Sql, sql, transaction) { CommandTimeout = query.CommandTimeoutSeconds })
                    {
                        command.Parameters.AddRange(query.Parameters.ToArray());
                        try
                        {
                            using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                            {
                                try
                                {
                                    return await ResultEncoder.ReadAllAsync(reader, query.MaxRows, cancellationToken).ConfigureAwait(false);
                                }
                                catch
                                {
                                    // Closing the reader would read the rest of the rows.
                                    try { command.Cancel(); } catch (Exception) { }
                                    throw;
                                }
                            }
                        }
                        finally
                        {
                            try { transaction.Rollback(); } catch (Exception) { }
                        }
                    }
                }
            }
            catch (SqlException) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            catch (SqlException ex)
            {
                throw ErrorMapper.ForSql(ex);
            }
        }
    }
}
