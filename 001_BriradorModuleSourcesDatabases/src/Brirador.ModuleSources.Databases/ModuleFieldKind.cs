namespace Brirador.ModuleSources.Databases;

/// <summary>
/// How a module declares a <c>fields</c> entry.
/// </summary>
public enum ModuleFieldKind
{
    /// <summary>One column. The default.</summary>
    Simple = 0,
    /// <summary>An object read as a unit: a table, plus the headers it reaches through joins.</summary>
    Table = 1,
    /// <summary>Anything else.</summary>
    Other = 2,
}
