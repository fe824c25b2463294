namespace Brirador.ModuleSources.Databases;

/// <summary>
/// Whether a module may address an object on a connection.
/// </summary>
public enum ObjectAccess
{
    /// <summary>The object's module is shared. May be queried.</summary>
    Allowed = 0,
    /// <summary>The connection is known and operates other modules: the object's module is not among them.</summary>
    NotShared = 1,
    /// <summary>The connection is not known to operate any module.</summary>
    NotSetUp = 2,
}
