using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using Brirador.ModuleSources.Databases;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>Runs a read plan on one engine and packs its result sets.</summary>
    public interface IDbReadExecutor
    {
        ISqlDialect Dialect { get; }

        Task<JObject> ExecuteAsync(BriradorConnectionConfig connection, DbReadWire.Request request, CancellationToken cancellationToken);
    }

    /// <summary>
    /// db.read: reads the request, refuses any object the connection does not set up or share,
    /// and runs the plan on the executor of the connection's engine within the command's deadline.
    /// </summary>
    public static class DbReadHandler
    {
        /// <summary>SQL Server: the ADO.NET body over SqlClient with the SQL Server dialect.</summary>
        private static readonly IDbReadExecutor SqlServer = new AdoNetReadExecutor(SqlClientFactory.Instance, SqlServerDialect.Instance);

        public static async Task<JObject> RunAsync(BriradorConnectionConfig connection, JObject body, DateTime deadlineUtc, CancellationToken cancellationToken)
        {
            DbReadWire.Request request;
            try
            {
                request = DbReadWire.ReadBody(body);
                PlanCheck.CheckObjects(request.Plan, name => DatabaseConnections.Access(connection, SqlGuard.NormalizeTableName(name.Schema + "." + name.Name)));
            }
            catch (PlanRefusedException refused)
            {
                throw Refusal(refused);
            }
            var executor = ExecutorFor(connection);
            var remaining = deadlineUtc - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                throw new ConnectorException("unavailable", "The command expired before it could run.");
            }
            using (var deadline = new CancellationTokenSource(remaining))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline.Token))
            {
                request.CommandTimeoutSeconds = Math.Max(1, Math.Min(request.CommandTimeoutSeconds, (int)Math.Ceiling(remaining.TotalSeconds)));
                return await executor.ExecuteAsync(connection, request, linked.Token).ConfigureAwait(false);
            }
        }

        /// <summary>The executor for the connection's engine.</summary>
        private static IDbReadExecutor ExecutorFor(BriradorConnectionConfig connection)
        {
            if (connection.DatabaseProblem != null)
            {
                throw new ConnectorException("unavailable", connection.DatabaseProblem);
            }
            if (connection.Database.IsFirebird) return FirebirdReadExecutor.Instance;
            if (connection.Database.IsSqlServer) return SqlServer;
            throw new ConnectorException("unavailable", "This database's engine is not read on this PC.");
        }

        public static ConnectorException Refusal(PlanRefusedException refused)
        {
            return new ConnectorException(refused.Kind, refused.Message);
        }

        /// <summary>A rendered parameter as the command's provider takes it.</summary>
        public static DbParameter ToParameter(DbCommand command, RenderedParameter rendered)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = rendered.Name;
            if (rendered.Type != null) parameter.DbType = rendered.Type.Value;
            if (rendered.Size != null) parameter.Size = rendered.Size.Value;
            parameter.Value = rendered.Value ?? DBNull.Value;
            return parameter;
        }
    }
}
