using System.Collections.Generic;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>
    /// A field a summary can run over: its path, its label, whether it holds a date, and its options in order.
    /// </summary>
    public sealed class SummaryField
    {
        public string Path { get; set; }

        public string Label { get; set; }

        /// <summary>
        /// Unlike ModuleField, this class keeps only the combined date-or-datetime flag, with no
        /// date-only flag.
        /// </summary>
        public bool IsDateOrDateTime { get; set; }

        /// <summary>The field's options, in their order.</summary>
        public List<string> OptionSequence { get; set; }
    }
}
