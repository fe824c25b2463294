/*
 * Translates Firebird catalog type names into CanonicalType values and builds SourceColumn records
 * that hold both the native name and its mapping. Column gets the canonical type from Map, which
 * trims the name and looks it up in a fixed table. A null or unlisted name becomes NotReadable.
 */
using System;
using System.Collections.Generic;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>The Firebird catalog's type vocabulary as the canonical one: the names RDB$ and INFORMATION_SCHEMA store.</summary>
    public static class FirebirdTypes
    {
        /// <summary>
        /// Lookups ignore case, but a name must equal a whole key, so "VARCHAR" maps to Text while
        /// "varchar(50)" does not.
        /// </summary>
        private static readonly Dictionary<string, CanonicalType> map = new Dictionary<string, CanonicalType>(StringComparer.OrdinalIgnoreCase)
        {
            { "char", CanonicalType.Text },
            { "varchar", CanonicalType.Text },
            // A BLOB SUB_TYPE TEXT column: text however long, and readable. Any other blob stays NotReadable.
            { "blob sub_type text", CanonicalType.Text },
            { "smallint", CanonicalType.Int },
            { "integer", CanonicalType.Int },
            { "bigint", CanonicalType.BigInt },
            { "numeric", CanonicalType.Decimal },
            { "decimal", CanonicalType.Decimal },
            { "float", CanonicalType.Float },
            { "double precision", CanonicalType.Float },
            { "boolean", CanonicalType.Bool },
            { "date", CanonicalType.Date },
            { "timestamp", CanonicalType.DateTime },
            { "time", CanonicalType.Time },
        };

        public static CanonicalType Map(string nativeType)
        {
            // Trimming removes only outer spaces, so " integer " gives Int.
            return nativeType != null && map.TryGetValue(nativeType.Trim(), out var canonical) ? canonical : CanonicalType.NotReadable;
        }

        public static SourceColumn Column(string name, string nativeType, int? maxLength, bool nullable, int? precision = null, int? scale = null)
        {
            return new SourceColumn(name, nativeType, Map(nativeType), maxLength, nullable, precision, scale);
        }
    }
}
