using System;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>A module source's declaration is misconfigured.</summary>
    public class DatabaseSourceConfigurationException : InvalidOperationException
    {
        public DatabaseSourceConfigurationException(string message) : base("Module source: " + message) { }
    }

    /// <summary>A filter the source cannot apply, naming the path and operator when a path is
    /// given.</summary>
    public class DatabaseSourceUnsupportedFilterException : InvalidOperationException
    {
        public DatabaseSourceUnsupportedFilterException(string path, string op)
            : base(string.IsNullOrEmpty(path)
                ? "This filter cannot be applied to this module (" + op + ")."
                : "This filter cannot be applied to this module (" + path + " " + op + ").")
        {
            Path = path;
            Operator = op;
        }

        public string Path { get; }
        public string Operator { get; }
    }

    /// <summary>A refused read plan, carrying the kind of refusal: policy, notShared or
    /// validation.</summary>
    public class PlanRefusedException : InvalidOperationException
    {
        public const string Policy = "policy";

        public const string NotShared = "notShared";

        /// <summary>A request that cannot even be formed: malformed input, an unknown part, a
        /// value out of range.</summary>
        public const string Validation = "validation";

        public PlanRefusedException(string kind, string message) : base(message) { Kind = kind; }
        public string Kind { get; }
    }
}
