/*
 * An immutable sort instruction naming a path and a direction, where the direction has no default.
 */
namespace Brirador.ModuleSources.Databases
{
    public sealed class SortRequest
    {
        public SortRequest(string path, bool descending)
        {
            Path = path;
            Descending = descending;
        }

        public string Path { get; }

        public bool Descending { get; }
    }
}
