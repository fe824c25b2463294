/*
 * An immutable module state holding an id, a name and whether it is initial, which defaults to
 * false when omitted.
 */
namespace Brirador.ModuleSources.Databases
{
    public sealed class ModuleState
    {
        public ModuleState(string id, string name, bool initial = false)
        {
            Id = id;
            Name = name;
            Initial = initial;
        }

        public string Id { get; }

        public string Name { get; }

        public bool Initial { get; }
    }
}
