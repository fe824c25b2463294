namespace Brirador.ModuleSources.Databases;

/// <summary>
/// The one set of value types a source describes its fields in, whatever the engine behind it spells them.
///
/// Every member names a value a consumer can hold the same way from rows that came from different engines.
/// Everything outside it is reported as <see cref="NotReadable" />.
/// </summary>
public enum CanonicalType
{
    /// <summary>A type this set does not speak of.</summary>
    NotReadable = 0,
    /// <summary>character data, however wide.</summary>
    Text = 1,
    /// <summary>
    /// Each member carries an explicit number, so reordering the members leaves every value
    /// unchanged. Renumbering one changes what a stored or cast number means.
    /// </summary>
    Int = 2,
    BigInt = 3,
    Decimal = 4,
    Float = 5,
    Bool = 6,
    /// <summary>A calendar date with no time of day — SQL Server <c>date</c>, Postgres <c>date</c>.</summary>
    Date = 7,
    /// <summary>A date and a time of day with no zone.</summary>
    DateTime = 8,
    /// <summary>A date and a time of day carrying the zone it was written in.</summary>
    DateTimeOffset = 9,
    Time = 10,
    /// <summary>
    /// NotReadable is zero, so a default or unset value reads as a type this set does not speak of.
    /// </summary>
    Guid = 11,
    /// <summary>Structured data as the engine's own text form, still text.</summary>
    Json = 12,
    /// <summary>A few-valued column, carried as the value's text.</summary>
    Enum = 13,
}
