namespace Brirador.ModuleSources.Databases;

/// <summary>The shapes the plan is lowered to.</summary>
public enum PlanKind
{
    /// <summary>A page of rows, in the order the plan gives.</summary>
    Rows = 0,
    /// <summary>At most one.</summary>
    One = 1,
    /// <summary>Aggregation over the filtered relation: its count, and the aggregate of one of its columns. With
    /// <c>Group</c>, one row per distinct value of that column, each carrying its own count and aggregate, so a
    /// chart is one bounded query instead of one count per slice.</summary>
    Summary = 2,
    /// <summary>Child rows attached to parent rows.</summary>
    Children = 3,
    /// <summary>The shape of named objects. No row is read.</summary>
    Describe = 4,
}
