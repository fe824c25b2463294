namespace Brirador.ModuleSources.Databases;


/// <summary>
/// One engine's SQL and one engine's type names.
/// </summary>
public interface ISqlDialect
{
    /// <summary>The engine's name.</summary>
    string Engine { get; }

    /// <summary>Renders a read plan into this engine's statements.</summary>
    RenderedRead Render(ReadPlan plan, IPlanColumns columns);

    /// <summary>A column as the describing query returns it, with the engine's type names and character length.</summary>
    SourceColumn DescribedColumn(string name, string nativeType, int? maxLength, bool nullable, int? precision, int? scale);

    /// <summary>
    /// The identifier text of an object as its engine takes it, schema-qualified, so a bare name does not
    /// resolve by the connection's own default. No name reaches an identifier unquoted.
    /// </summary>
    string QuoteObject(ObjectName name);
}
