namespace Brirador.ModuleSources.Databases;

using System.Collections.Generic;

/// <summary>A rendered statement: the text, and its parameters by name - every value a parameter,
/// none written on the text.</summary>
public sealed class RenderedCommand
{
    public string Sql { get; set; }
    public List<RenderedParameter> Parameters { get; } = new List<RenderedParameter>();
}

/// <summary>One value, with the <c>DbType</c> and native type it is bound as, and a size for text.</summary>
public sealed class RenderedParameter
{
    public string Name { get; set; }
    /// <summary>
    /// Type and NativeType stay null for a value bound as it is. Size is set only for text, where
    /// -1 stands for max.
    /// </summary>
    public System.Data.DbType? Type { get; set; } = null;
    public string NativeType { get; set; }
    public int? Size { get; set; } = null;
    public object Value { get; set; }
}
