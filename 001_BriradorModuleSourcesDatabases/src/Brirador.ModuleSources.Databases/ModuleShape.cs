using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>
    /// The module a connector mirrors: its state set and its fields, what a mapping maps onto a source.
    /// </summary>
    public sealed class ModuleShape
    {
        public int ModuleId { get; set; }

        public List<ModuleState> States { get; } = new List<ModuleState>();

        public List<ModuleField> Fields { get; } = new List<ModuleField>();

        /// <summary>The persisted mapping document, as its JSON.</summary>
        public JToken Mapping { get; set; }

        public ModuleField Find(string name)
        {
            return Find(Fields, name);
        }

        internal static ModuleField Find(IEnumerable<ModuleField> fields, string name)
        {
            var all = fields as IList<ModuleField> ?? fields.ToList();

            // A field is matched by name, then by id, then by its display name in any case.
            return all.FirstOrDefault(x => x.FieldName == name)
                ?? all.FirstOrDefault(x => x.Id == name)
                ?? all.FirstOrDefault(x => string.Equals(x.DisplayName, name, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
