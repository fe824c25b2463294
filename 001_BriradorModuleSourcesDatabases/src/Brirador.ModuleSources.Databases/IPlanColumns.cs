namespace Brirador.ModuleSources.Databases;

/// <summary>
/// What the renderer needs from the columns a read queries - the row itself, the tables the relation
/// reads through, and the children - only to type each parameter: a type, never a value, and no column is
/// added to the SELECT list. Null types the value as it is.
/// </summary>
public interface IPlanColumns
{
    /// <summary>The row's own column; null where it is not known.</summary>
    SourceColumn Row(string name);
    /// <summary>The column of the plan's table <paramref name="index"/>; null where unknown, or past the end.</summary>
    SourceColumn Table(int index, string name);
    /// <summary>The children's column; null where it is not known.</summary>
    SourceColumn Children(string name);
}
