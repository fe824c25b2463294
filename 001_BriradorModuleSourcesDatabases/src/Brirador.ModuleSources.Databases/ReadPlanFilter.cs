/*
 * Defines the filter tree that ReadPlan.Where holds: an abstract Predicate base with boolean
 * combinators, constant leaves, and column tests that name parameters by string instead of
 * embedding values. Each node takes its data in its constructor and exposes get-only properties.
 * Nodes built from sequences copy them into lists at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brirador.ModuleSources.Databases
{
    /// <summary>
    /// Safe, immutable filter tree. It is not SQL: it becomes a parameterized
    /// predicate in every engine.
    /// </summary>
    public abstract class Predicate { protected Predicate() { } }

    public sealed class ConstPredicate : Predicate
    {
        /// <summary>
        /// The private constructor leaves True and False as the only instances, so they can be
        /// compared by reference.
        /// </summary>
        ConstPredicate(bool v) { Value = v; }
        public bool Value { get; }
        public static readonly ConstPredicate True = new ConstPredicate(true);
        public static readonly ConstPredicate False = new ConstPredicate(false);
    }
    public sealed class AndPredicate : Predicate
    {
        /// <summary>
        /// ToList copies the sequence at construction, so later changes to the caller's collection
        /// do not reach the tree; passing a null sequence throws.
        /// </summary>
        public AndPredicate(IEnumerable<Predicate> items) { Items = items.ToList(); }
        public List<Predicate> Items { get; }
    }
    public sealed class OrPredicate : Predicate
    {
        /// <summary>
        /// Built the same way as AndPredicate: the items are copied once at construction.
        /// </summary>
        public OrPredicate(IEnumerable<Predicate> items) { Items = items.ToList(); }
        public List<Predicate> Items { get; }
    }
    public sealed class NotPredicate : Predicate
    {
        /// <summary>
        /// Wraps a single child predicate; the child is stored as given.
        /// </summary>
        public NotPredicate(Predicate item) { Item = item; }
        public Predicate Item { get; }
    }
    public sealed class GuardPredicate : Predicate
    {
        public GuardPredicate(string column, Predicate item) { Column = column; Item = item; }
        public string Column { get; }
        public Predicate Item { get; }
    }
    public sealed class ComparePredicate : Predicate
    {
        /// <summary>
        /// The five comparison symbols; the constructor stores op as given without checking it
        /// against this list.
        /// </summary>
        public static readonly string[] Operators = new[] { "=", ">", ">=", "<", "<=" };
        public ComparePredicate(string column, string op, string parameter) { Column = column; Operator = op; Parameter = parameter; }
        public string Column { get; }
        public string Operator { get; }
        public string Parameter { get; }
    }
    public sealed class InPredicate : Predicate
    {
        /// <summary>
        /// The parameter names are copied into a list at construction, in the order given.
        /// </summary>
        public InPredicate(string column, IEnumerable<string> parameters) { Column = column; Parameters = parameters.ToList(); }
        public string Column { get; }
        public List<string> Parameters { get; }
    }
    public sealed class NullPredicate : Predicate
    {
        public NullPredicate(string column, bool isNull) { Column = column; IsNull = isNull; }
        public string Column { get; }
        public bool IsNull { get; }
    }
    public sealed class NullOrNotInPredicate : Predicate
    {
        /// <summary>
        /// Holds a column and its parameter names in the same way as InPredicate, with the list
        /// copied at construction.
        /// </summary>
        public NullOrNotInPredicate(string column, IEnumerable<string> parameters) { Column = column; Parameters = parameters.ToList(); }
        public string Column { get; }
        public List<string> Parameters { get; }
    }
    /// <summary>
    /// Pattern search of a column against a parameter value.
    /// </summary>
    public sealed class LikePredicate : Predicate
    {
        /// <summary>
        /// CaseInsensitive stays false unless the caller passes true.
        /// </summary>
        public LikePredicate(string column, string parameter, bool caseInsensitive = false) { Column = column; Parameter = parameter; CaseInsensitive = caseInsensitive; }
        public string Column { get; }
        public string Parameter { get; }
        /// <summary>Matched without regard to case, whatever the column's collation.</summary>
        public bool CaseInsensitive { get; }
    }
    /// <summary>
    /// Semi-join used for native embedded arrays. It is not caller SQL and can
    /// reference only the generated key/foreign-key table predicates.
    /// </summary>
    public sealed class ExistsPredicate : Predicate
    {
        /// <summary>
        /// Table is an integer index and Row the predicate used within it; the constructor checks
        /// neither of them.
        /// </summary>
        public ExistsPredicate(int table, Predicate row) { Table = table; Row = row; }
        public int Table { get; }
        public Predicate Row { get; }
    }
}
