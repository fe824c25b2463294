/*
 * Holds one module field's identifiers, kind, date flags and nested sub-fields.
 */
using System.Collections.Generic;

namespace Brirador.ModuleSources.Databases
{
    public sealed class ModuleField
    {
        public string Id { get; set; }

        public string FieldName { get; set; }

        public string DisplayName { get; set; }

        public ModuleFieldKind Kind { get; set; }

        public List<ModuleField> SubFields { get; } = new List<ModuleField>();

        public bool IsDate { get; set; }

        public bool IsDateOrDateTime { get; set; }

        /// <summary>
        /// Takes the first non-null of display name, field name and id, so an empty string still
        /// counts.
        /// </summary>
        public string Label { get { return DisplayName ?? FieldName ?? Id; } }
    }
}
