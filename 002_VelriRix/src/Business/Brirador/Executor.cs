/*
 * Runs a read plan against a SQL Server or Firebird database through ADO.NET and turns every
 * result set into one packed JSON answer. ExecuteAsync opens a connection, starts a read
 * transaction, checks the plan against a column catalogue, renders it with the dialect, executes
 * each rendered statement and streams its rows into a PackedAnswerWriter. The transaction is
 * rolled back whether the read succeeds or fails. Column catalogues come from a process-wide cache
 * with a five-minute lifetime, and a describe plan fills in the objects the cache lacks. The
 * Firebird subclass supplies its own transaction options and error mapping, and it limits how many
 * executions run at once against each database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using Brirador.ModuleSources.Databases;
using Newtonsoft.Json.Linq;

namespace VelriRix.Business.Brirador
{
    /// <summary>
    /// Executes the rendered plan over a provider DbConnection and packs the sets. The same
    /// type serves SQL Server and Firebird because it only sees the abstract adapters: the
    /// catalogue reads and the executed reads run through one ADO.NET body inside one
    /// read transaction.
    /// </summary>
    public class AdoNetReadExecutor : IDbReadExecutor
    {
        /// <summary>
        /// An entry is used only while its age is strictly less than this. An entry cached 4
        /// minutes ago is reused, and one cached exactly 5 minutes ago is described again.
        /// </summary>
        static readonly TimeSpan CatalogTtl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// The cache is static, so every executor instance in the process shares it, SQL Server and
        /// Firebird alike. Keys come from CatalogKey and are compared without regard to case. Each
        /// value pairs the UTC time it was stored with the described columns.
        /// </summary>
        static readonly ConcurrentDictionary<string, Tuple<DateTime, List<SourceColumn>>> Catalogs
            = new ConcurrentDictionary<string, Tuple<DateTime, List<SourceColumn>>>(StringComparer.OrdinalIgnoreCase);
        readonly DbProviderFactory factory;
        readonly ISqlDialect dialect;

        public AdoNetReadExecutor(DbProviderFactory factory, ISqlDialect dialect)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
            this.dialect = dialect ?? throw new ArgumentNullException(nameof(dialect));
        }

        public ISqlDialect Dialect { get { return dialect; } }

        /// <summary>
        /// Drops every cached catalogue, so the next non-describe read describes all of its objects
        /// again.
        /// </summary>
        public static void ClearCatalogs()
        {
            Catalogs.Clear();
        }

        /// <summary>
        /// The SQL Server read posture: ReadCommitted and nothing stronger.
        /// </summary>
        protected virtual DbTransaction BeginReadTransaction(DbConnection connection)
        {
            return connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Maps a provider read failure to a fixed audience statement; null when the
        /// failure is not one this provider recognises.
        /// </summary>
        protected virtual ConnectorException MapError(DbException ex)
        {
            // Only SqlException gets a specific mapping. Any other DbException yields null, and
            // ExecuteAsync then falls back to a generic message.
            var sql = ex as SqlException;
            return sql == null ? null : ErrorMapper.ForSql(sql);
        }

        public virtual async Task<JObject> ExecuteAsync(BriradorConnectionConfig connection, DbReadWire.Request request, CancellationToken cancellationToken)
        {
            // A missing config or connection string is refused before any connection is created.
            if (connection == null || connection.DatabaseConnectionString == null)
                throw new ConnectorException("unavailable", "This database cannot be read on this PC.");
            try
            {
                using (var db = factory.CreateConnection())
                {
                    db.ConnectionString = connection.DatabaseConnectionString;
                    await db.OpenAsync(cancellationToken).ConfigureAwait(false);
                    // BeginReadTransaction is virtual. The base class uses ReadCommitted, and the
                    // Firebird subclass uses its read-only options.
                    using (var transaction = BeginReadTransaction(db))
                    {
                        try
                        {
                            RenderedRead rendered;
                            // A describe plan is checked against an empty catalogue and rendered
                            // with no scope. Every other plan first needs the live columns of the
                            // objects it names, and the scope returned by PlanCheck is then passed
                            // to Render.
                            if (request.Plan.Kind == PlanKind.Describe)
                            {
                                PlanCheck.Check(request.Plan, new SourceCatalog());
                                rendered = dialect.Render(request.Plan, null);
                            }
                            else
                            {
                                var catalog = await CatalogAsync(db, transaction, connection, request.Plan.Objects(), request.CommandTimeoutSeconds, cancellationToken).ConfigureAwait(false);
                                var scope = PlanCheck.Check(request.Plan, catalog);
                                rendered = dialect.Render(request.Plan, scope);
                            }
                            // Catalogue queries and the plan's own statements run on the same
                            // connection and transaction.
                            return await ReadAsync(db, transaction, rendered, request, cancellationToken).ConfigureAwait(false);
                        }
                        finally
                        {
                            // The transaction only reads, so it is always rolled back and never
                            // committed. A rollback failure is swallowed so it cannot replace the
                            // answer or the exception already leaving the try block.
                            try { transaction.Rollback(); } catch (Exception) { }
                        }
                    }
                }
            }
            catch (PlanRefusedException refused)
            {
                // A plan refused by the check or by the writer is turned into the handler's
                // refusal exception rather than a database error.
                throw DbReadHandler.Refusal(refused);
            }
            catch (DbException) when (cancellationToken.IsCancellationRequested)
            {
                throw new OperationCanceledException(cancellationToken);
            }
            catch (DbException ex)
            {
                // When MapError does not recognise the failure, the error is reported as
                // unavailable and names only the exception's type.
                throw MapError(ex) ?? new ConnectorException("unavailable", "The database refused the read (" + ex.GetType().Name + ").");
            }
        }

        /// <summary>
        /// Builds the catalogue for a plan's objects. It takes fresh cache entries first, then runs
        /// a single describe plan covering only the objects that are missing or stale.
        /// </summary>
        async Task<SourceCatalog> CatalogAsync(DbConnection db, DbTransaction transaction, BriradorConnectionConfig connection, List<ObjectName> objects, int timeoutSeconds, CancellationToken cancellationToken)
        {
            var catalog = new SourceCatalog();
            var missing = new List<ObjectName>();
            foreach (var name in objects)
            {
                Tuple<DateTime, List<SourceColumn>> cached;
                if (Catalogs.TryGetValue(CatalogKey(connection, name), out cached) && DateTime.UtcNow - cached.Item1 < CatalogTtl)
                    catalog.Add(name, cached.Item2);
                else
                    missing.Add(name);
            }
            // When every object came from the cache, no describe query is sent.
            if (missing.Count == 0) return catalog;

            var rendered = dialect.Render(PlanBuilder.Describe(missing), null);
            // Rows are grouped by the object named in ordinals 0 and 1, so a describe answer may
            // cover several objects in any order across statements.
            var found = new Dictionary<ObjectName, List<SourceColumn>>();
            foreach (var statement in rendered.Statements)
                using (var command = Command(db, transaction, statement, timeoutSeconds))
                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var target = new ObjectName(Text(reader, 0), Text(reader, 1));
                        List<SourceColumn> columns;
                        if (!found.TryGetValue(target, out columns))
                            found[target] = columns = new List<SourceColumn>();
                        // Ordinal 7 becomes true only when its text equals "YES", ignoring case,
                        // so null or any other text gives false. Ordinals 4, 5 and 6 pass through
                        // Number, so a database null stays null.
                        columns.Add(dialect.DescribedColumn(Text(reader, 2), Text(reader, 3), Number(reader, 4), string.Equals(Text(reader, 7), "YES", StringComparison.OrdinalIgnoreCase), Number(reader, 5), Number(reader, 6)));
                    }

            // An object with no described columns is neither cached nor added to the catalogue. It
            // is therefore described again on the next call, and PlanCheck sees it as absent.
            foreach (var name in missing)
            {
                List<SourceColumn> columns;
                if (found.TryGetValue(name, out columns) && columns.Count > 0)
                {
                    Catalogs[CatalogKey(connection, name)] = Tuple.Create(DateTime.UtcNow, columns);
                    catalog.Add(name, columns);
                }
            }
            return catalog;
        }

        static string Text(DbDataReader reader, int ordinal)
        {
            // Database nulls become null, and other values are converted with the invariant
            // culture so numbers do not depend on machine settings.
            return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        static int? Number(DbDataReader reader, int ordinal)
        {
            // Convert.ToInt32 throws if the value does not fit in an int.
            return reader.IsDBNull(ordinal) ? (int?)null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Scopes entries to the connection name, then the database key, or DatabaseName when
        /// Database is null, then the object key. For example, Name "A" with Database and
        /// DatabaseName both null gives "A||" followed by the object key. A missing connection name
        /// or database name becomes an empty segment.
        /// </summary>
        static string CatalogKey(BriradorConnectionConfig connection, ObjectName name)
        {
            return (connection.Name ?? string.Empty) + "|" + (connection.Database == null ? connection.DatabaseName ?? string.Empty : connection.Database.Key) + "|" + name.Key;
        }

        static DbCommand Command(DbConnection db, DbTransaction transaction, RenderedCommand rendered, int timeoutSeconds)
        {
            var command = db.CreateCommand();
            // Every command is enlisted in the read transaction opened by ExecuteAsync.
            command.Transaction = transaction;
            command.CommandType = System.Data.CommandType.Text;
            command.CommandText = rendered.Sql;
            command.CommandTimeout = timeoutSeconds;
            foreach (var parameter in rendered.Parameters)
                command.Parameters.Add(DbReadHandler.ToParameter(command, parameter));
            return command;
        }

        /// <summary>
        /// Executes the rendered statements in order into one writer bounded by MaxRows and
        /// MaxBytes. Every set from every statement ends up in the single JObject returned by
        /// Finish.
        /// </summary>
        static async Task<JObject> ReadAsync(DbConnection db, DbTransaction transaction, RenderedRead rendered, DbReadWire.Request request, CancellationToken cancellationToken)
        {
            using (var writer = new PackedAnswerWriter(request.MaxRows, request.MaxBytes))
            {
                foreach (var step in rendered.Statements)
                {
                    using (var command = Command(db, transaction, step, request.CommandTimeoutSeconds))
                    {
                        // The reader is not in a using block because its disposal in finally has
                        // to swallow errors selectively.
                        var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                        PlanRefusedException refusal = null;
                        try
                        {
                            await WriteAllAsync(reader, writer, cancellationToken).ConfigureAwait(false);
                        }
                        catch (PlanRefusedException deniedInFlight)
                        {
                            // The answer already refuses; the command is cancelled so closing
                            // the reader does not drain the remaining rows.
                            refusal = deniedInFlight;
                            try { command.Cancel(); } catch (Exception) { }
                        }
                        catch
                        {
                            // On any other failure the command is cancelled first so the reader's
                            // disposal does not read through the remaining rows, and then the
                            // original exception is rethrown.
                            try { command.Cancel(); } catch (Exception) { }
                            throw;
                        }
                        finally
                        {
                            // Once a refusal is pending, an error from disposing the cancelled
                            // reader is ignored so the refusal is still the exception thrown.
                            // Without a refusal, a disposal error propagates.
                            try { reader.Dispose(); } catch (Exception) when (refusal != null) { }
                        }
                        if (refusal != null)
                            throw refusal;
                    }
                }
                return writer.Finish();
            }
        }

        /// <summary>
        /// Walks every result set of one reader. A set with no columns, such as one produced by a
        /// statement that returns no rows, writes nothing, but the loop still moves to the next
        /// result.
        /// </summary>
        public static async Task WriteAllAsync(DbDataReader reader, PackedAnswerWriter writer, CancellationToken cancellationToken)
        {
            while (true)
            {
                var count = reader.FieldCount;
                if (count > 0)
                {
                    var types = new Type[count];
                    var columns = new List<KeyValuePair<string, string>>();
                    for (var index = 0; index < count; index++)
                    {
                        Type type;
                        // If the provider cannot report a field type, the column is recorded with
                        // a null type, and every value in it is then sent as null.
                        try { type = reader.GetFieldType(index); } catch (Exception) { type = null; }
                        types[index] = type;
                        columns.Add(new KeyValuePair<string, string>(reader.GetName(index) ?? string.Empty, ValueCodec.TypeName(type)));
                    }
                    writer.BeginSet(columns);
                    // One array is refilled for each row and handed to WriteRow, not allocated per
                    // row.
                    var values = new JToken[count];
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        for (var index = 0; index < count; index++)
                            values[index] = Value(reader, index, types[index]);
                        writer.WriteRow(values);
                    }
                    writer.EndSet();
                }
                if (!await reader.NextResultAsync(cancellationToken).ConfigureAwait(false))
                    return;
            }
        }

        static JToken Value(DbDataReader reader, int ordinal, Type fieldType)
        {
            // Binary columns and columns of unknown type are always sent as null, even when the
            // value is present.
            if (fieldType == null || fieldType == typeof(byte[]))
                return JValue.CreateNull();
            if (reader.IsDBNull(ordinal))
                return JValue.CreateNull();
            if (fieldType == typeof(decimal))
            {
                try
                {
                    return ValueCodec.Encode(reader.GetDecimal(ordinal));
                }
                catch (OverflowException)
                {
                    // A SQL Server decimal beyond System.Decimal's range is sent as its
                    // exact string form.
                    var sqlReader = reader as SqlDataReader;
                    // Only the SQL Server reader has an exact fallback. For other providers the
                    // overflow is rethrown.
                    if (sqlReader != null)
                        return new JValue(sqlReader.GetSqlDecimal(ordinal).ToString());
                    throw;
                }
            }
            return ValueCodec.Encode(reader.GetValue(ordinal));
        }
    }

    /// <summary>
    /// Firebird leaf executor: same ADO.NET body, Firebird dialect and provider. Reads are
    /// admitted per database, so at most four executions run against any one Firebird
    /// database at a time.
    /// </summary>
    public sealed class FirebirdReadExecutor : AdoNetReadExecutor
    {
        /// <summary>
        /// The constructor is private, so this instance is the only Firebird executor.
        /// </summary>
        public static readonly FirebirdReadExecutor Instance = new FirebirdReadExecutor();
        public const int MaxReadsPerDatabase = 4;
        /// <summary>
        /// One semaphore per database key, created on first use and kept for the life of the
        /// process.
        /// </summary>
        static readonly ConcurrentDictionary<string, SemaphoreSlim> Slots = new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.Ordinal);

        FirebirdReadExecutor() : base(FirebirdClientFactory.Instance, FirebirdDialect.Instance)
        {
        }

        public override async Task<JObject> ExecuteAsync(BriradorConnectionConfig connection, DbReadWire.Request request, CancellationToken cancellationToken)
        {
            // A missing config or missing Database maps to the empty key, so all such calls share
            // one set of four slots.
            var database = connection == null || connection.Database == null ? string.Empty : connection.Database.Key;
            var slots = Slots.GetOrAdd(database, _ => new SemaphoreSlim(MaxReadsPerDatabase, MaxReadsPerDatabase));
            // If cancellation happens while waiting, WaitAsync throws before the try block and no
            // slot is released, which keeps the count balanced.
            await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await base.ExecuteAsync(connection, request, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                slots.Release();
            }
        }

        /// <summary>
        /// The Firebird read posture: a read-only, read committed (record version)
        /// transaction that does not wait on locks.
        /// </summary>
        public static FbTransactionOptions ReadOnlyOptions()
        {
            return new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.NoWait | FbTransactionBehavior.Read | FbTransactionBehavior.ReadCommitted | FbTransactionBehavior.RecVersion };
        }

        protected override DbTransaction BeginReadTransaction(DbConnection connection)
        {
            // The cast requires an FbConnection, which the Firebird client factory passed to the
            // base constructor provides.
            return ((FbConnection)connection).BeginTransaction(ReadOnlyOptions());
        }

        protected override ConnectorException MapError(DbException ex)
        {
            var fb = ex as FbException;
            // The provider error code selects the message, and non-Firebird exceptions yield null.
            return fb == null ? null : ForFirebird(fb.ErrorCode);
        }

        public const int NetworkError = 335544721;

        public const int LoginFailed = 335544472;

        public const int IoError = 335544344;

        public const int LockConflict = 335544345;

        public const int Deadlock = 335544336;

        public const int LockTimeout = 335544510;

        public const int Shutdown = 335544528;

        public const int ConnectionShutdown = 335544856;

        public static ConnectorException ForFirebird(int code)
        {
            // Every recognised code maps to "unavailable", and the three lock codes share one
            // "busy" message. Any other code, for example an unlisted one such as 1, becomes
            // "internal" with the number written in invariant digits.
            switch (code)
            {
                case NetworkError:
                    return new ConnectorException("unavailable", "The Firebird server did not answer.");
                case LoginFailed:
                    return new ConnectorException("unavailable", "Firebird login failed.");
                case IoError:
                    return new ConnectorException("unavailable", "The company's database cannot be opened.");
                case Deadlock:
                case LockConflict:
                case LockTimeout:
                    return new ConnectorException("unavailable", "The database is busy; try again.");
                case Shutdown:
                case ConnectionShutdown:
                    return new ConnectorException("unavailable", "The database is shut down.");
                default:
                    return new ConnectorException("internal", "Firebird error " + code.ToString(CultureInfo.InvariantCulture) + ".");
            }
        }
    }
}
