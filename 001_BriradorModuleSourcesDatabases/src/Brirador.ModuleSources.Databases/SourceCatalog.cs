using System;
using System.Collections.Generic;
using System.Linq;

namespace Brirador.ModuleSources.Databases {
  /// <summary>A database's object name (default schema applied): the identity the planner and the
  /// handlers address tables/views/functions by.</summary>
  public sealed class ObjectName : IEquatable<ObjectName> {
    /// <summary>
    /// A null or empty schema becomes "dbo", so (null, "Orders") and ("dbo", "orders") are the same
    /// object, both keyed "dbo.orders".
    /// </summary>
    public ObjectName(string schema, string name) =>
      (Schema, Name) = (string.IsNullOrEmpty(schema) ? "dbo" : schema, name);
    public string Schema { get; }
    public string Name { get; }

    /// <summary>The identity compare key.</summary>
    public string Key => (Schema + "." + Name).ToLowerInvariant();

    public bool Equals(ObjectName other) =>
      other != null && string.Equals(Key, other.Key, StringComparison.Ordinal);
    public override bool Equals(object obj) => Equals(obj as ObjectName);
    /// <summary>
    /// Hashes the lowered key so that names differing only in case hash alike, as Equals requires.
    /// </summary>
    public override int GetHashCode() => Key.GetHashCode();
    public override string ToString() => Schema + "." + Name;
  }

  /// <summary>
  /// An inspected database's source objects: the tables and views by object name, each with its
  /// columns by case-insensitive name.
  /// </summary>
  public sealed class SourceCatalog {
    private readonly Dictionary<string, Dictionary<string, SourceColumn>> objects =
      new Dictionary<string, Dictionary<string, SourceColumn>>(StringComparer.Ordinal);

    /// <summary>Registers an object (a table or a view) with its columns by name.</summary>
    public void Add(ObjectName name, IEnumerable<SourceColumn> columns) {
      var map = new Dictionary<string, SourceColumn>(StringComparer.OrdinalIgnoreCase);
      // Null columns still register the object, as a known-empty source.
      foreach (var column in columns ?? Enumerable.Empty<SourceColumn>()) {
        // Column names differing only in case collide; the last one wins.
        map[column.Name] = column;
      }

      // Re-adding an object replaces its earlier columns.
      objects[name.Key] = map;
    }

    /// <summary>A copy of the object's columns by name; EMPTY for an unknown object
    /// (<see cref="Contains"/> is how a caller tells a known-empty source apart).</summary>
    public Dictionary<string, SourceColumn> ColumnsOf(ObjectName name) {
      // Returns a copy, so callers cannot change the catalog through it.
      return objects.TryGetValue(name.Key, out var map)
        ? new Dictionary<string, SourceColumn>(map, StringComparer.OrdinalIgnoreCase)
        : new Dictionary<string, SourceColumn>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether an object by this name was inspected.</summary>
    public bool Contains(ObjectName name) => objects.ContainsKey(name.Key);
  }
}
