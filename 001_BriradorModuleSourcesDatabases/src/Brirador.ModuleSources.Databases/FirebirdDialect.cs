/*
 * Firebird's dialect: a single shared instance, returned by DatabaseEngines.Dialect for
 * "firebird". It passes rendering and quoting to FirebirdRenderer and column description to
 * FirebirdTypes, in the same way SqlServerDialect does for SQL Server.
 */
namespace Brirador.ModuleSources.Databases
{
    /// <summary>Firebird.</summary>
    public sealed class FirebirdDialect : ISqlDialect
    {
        public static readonly FirebirdDialect Instance = new FirebirdDialect();

        private FirebirdDialect()
        {
        }

        public string Engine => DatabaseEngines.Firebird;
        public RenderedRead Render(ReadPlan plan, IPlanColumns columns) => FirebirdRenderer.Render(plan, columns);
        public SourceColumn DescribedColumn(string name, string nativeType, int? maxLength, bool nullable, int? precision, int? scale)
            => FirebirdTypes.Column(name, nativeType, maxLength, nullable, precision, scale);
        public string QuoteObject(ObjectName name) => FirebirdRenderer.Quote(name);
    }
}
