namespace Brirador.ModuleSources.Databases;

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

/// <summary>One column of <c>computed</c>: its name and the columns it is made of.</summary>
/// <remarks>Either one column that is tested for not being zero, or a first column minus the columns after it.</remarks>
public sealed class ComputedDefinition
{
    /// <summary>Parses the <c>computed</c> JSON array. No name may come twice. An absent or null value means none.</summary>
    internal static IEnumerable<ComputedDefinition> Parse(JToken computed)
    {
        var result = new List<ComputedDefinition>();
        // Absent or JSON null gives an empty list, not an error. Any other non-array value is
        // rejected.
        if (computed == null || computed.Type == JTokenType.Null) return result;
        var list = computed as JArray
            ?? throw new DatabaseSourceConfigurationException("\"computed\" must be an array of { name, minus: [column, columns to subtract …] }.");
        // Names are compared ignoring case, so "Total" and "total" count as the same name twice.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var token in list)
        {
            // An entry that is not an object leaves item and name null. It falls through to the
            // minus check and is rejected there.
            var item = token as JObject;
            var name = SourceDefinition.Text(item?["name"]);
            var nonZero = item?["nonZero"];
            if (name != null && nonZero != null)
            {
                var of = SourceDefinition.Text(nonZero);
                // nonZero must be text naming one column. Mixing it with either minus key is
                // refused, not ignored.
                if (of == null || item["minus"] != null || item["emptyWhenZero"] != null)
                    throw new DatabaseSourceConfigurationException(
                        "\"computed\" '" + name + "': \"nonZero\" names one column, and comes without \"minus\" or \"emptyWhenZero\".");
                if (!names.Add(name)) throw new DatabaseSourceConfigurationException("\"computed\" names '" + name + "' twice.");
                result.Add(new ComputedDefinition { Name = name, IsNonZero = true, Operands = new List<string> { of } });
                continue;
            }
            var minus = item?["minus"] as JArray;
            // minus needs a first column and at least one to subtract: ["gross", "tax", "fee"]
            // means gross - tax - fee.
            if (name == null || minus == null || minus.Count < 2 || minus.Any(x => SourceDefinition.Text(x) == null))
                throw new DatabaseSourceConfigurationException(
                    "each \"computed\" column needs \"name\" and \"minus\": [column, columns to subtract …] (at least two).");
            if (!names.Add(name)) throw new DatabaseSourceConfigurationException("\"computed\" names '" + name + "' twice.");
            result.Add(new ComputedDefinition
            {
                Name = name,
                Operands = minus.Select(SourceDefinition.Text).ToList(),
                EmptyWhenZero = columnsOf(name, item["emptyWhenZero"]),
            });
        }
        return result;
    }

    /// <summary>One column, or many; an absent value no column.</summary>
    private static List<string> columnsOf(string name, JToken token)
    {
        // Absent or null means an empty list, never a null one.
        if (token == null || token.Type == JTokenType.Null) return new List<string>();
        var columns = token is JArray array
            ? array.Select(SourceDefinition.Text).ToList()
            : new List<string> { SourceDefinition.Text(token) };
        // An empty array is refused, as is any entry that is not text.
        if (columns.Count == 0 || columns.Any(x => x == null))
            throw new DatabaseSourceConfigurationException(
                "\"computed\" '" + name + "': \"emptyWhenZero\" names a column, or an array of columns.");
        return columns;
    }

    public string Name { get; private set; }
    public IReadOnlyList<string> Operands { get; private set; }
    /// <summary>The value is null when that column is zero.</summary>
    public IReadOnlyList<string> EmptyWhenZero { get; private set; } = new List<string>();
    public bool IsNonZero { get; private set; }
}
