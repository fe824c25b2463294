using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Brirador.ModuleSources.Databases {

  /// <summary>
  /// Folds a summary query's rows (one <see cref="ResultSetData"/> per set, grouped <strong>in C#</strong>
  /// with <see cref="SummaryRow"/> doing the folding) into the summary answer:
  /// <see cref="Rows"/> reads the rows (the group and breakdown echo columns decoded to their keys),
  /// and <see cref="Answer"/> does the capping, the combining and the ordering. The answer is an
  /// object whose <c>value</c> is the array of <c>{_id, value, count}</c> items (<c>values</c> in
  /// place of <c>value</c> for a breakdown), with a <c>groupType</c> and, when the groups were cut,
  /// <c>groupsTruncated</c>.
  /// </summary>
  public static class SummaryFolder {

    /// <summary>
    /// The <paramref name="set"/>'s rows read as <see cref="SummaryRow"/>s from the columns
    /// <c>g</c>, <c>b</c>, <c>n</c>, <c>v</c> and <c>vn</c>; a missing column reads as <see cref="DBNull"/>.
    /// </summary>
    public static List<SummaryRow> Rows(SourceBinding binding, ResultSetData set,
      SummaryKeyInfo group, SummaryKeyInfo breakdown) {
      var ordinals = set.Ordinals();

      var rows = new List<SummaryRow>();
      foreach (var values in set.Rows) {
        object Cell(string column) => ordinals.TryGetValue(column, out var ordinal)
          ? values[ordinal] : DBNull.Value;

        rows.Add(new SummaryRow {
          Group = group == null ? null : KeyValue(binding, group, Cell("g")),
          Breakdown = breakdown == null ? null : KeyValue(binding, breakdown, Cell("b")),
          Count = Convert.ToInt64(Cell("n"), CultureInfo.InvariantCulture),
          Value = Cell("v"),
          ValueCount = Cell("vn")});
      }

      return rows;
    }

    /// <summary>
    /// <paramref name="rows"/> folded into the answer - see the class remarks. A grouped summary with more
    /// rows than <see cref="PlanBuilder.SummaryCap"/> keeps, once its rows are folded and ordered, the groups
    /// (with a breakdown, the pairs) within the cap, whole, flagging <c>groupsTruncated</c>.
    /// </summary>
    public static JObject Answer(List<SummaryRow> rows, string aggregate,
      SummaryKeyInfo group, SummaryKeyInfo breakdown) {
      var groupCap = PlanBuilder.SummaryCap(breakdown);
      var truncated = group != null && rows.Count > groupCap;

      var answer = Fold(rows, aggregate, group?.Field?.OptionSequence, group != null && group.IsTime,
        breakdown != null);
      var groups = (JArray)answer["value"];
      while(truncated && groups.Sum(x => breakdown == null ? 1 : ((JArray)x["values"]).Count) > groupCap)
        groups.RemoveAt(groups.Count - 1);
      if(truncated) answer["groupsTruncated"] = true;
      return answer;
    }

    /// <summary>
    /// The C#-side grouping and ordering of <see cref="SummaryRow"/>s into the answer: rows without
    /// a positive count dropped; grouped by the echoed <see cref="JToken"/> with
    /// <paramref name="aggregate"/> folding each group's <see cref="SummaryRow.Value"/>s (and each
    /// breakdown's within it), sorted (time: dated groups first, by date; choice by the
    /// <c>optionSequence</c> seat, NULL pinned last; everything else by count desc, then key), and
    /// shaped <c>{_id, value, count}</c> (<c>values</c> in place of <c>value</c> for the breakdown).
    /// </summary>
    public static JObject Fold(List<SummaryRow> rows, string aggregate,
      List<string> optionSequence, bool time, bool withBreakdown) {
      var buckets = rows.Where(x => x.Count > 0)
        .GroupBy(x => KeyText(x.Group))
        .Select(g => new {
          Id = g.First().Group,
          Count = g.Sum(x => x.Count),
          Value = Combine(aggregate, g.ToList()),
          Values = withBreakdown
            ? g.GroupBy(x => KeyText(x.Breakdown))
                .Select(b => new JObject { ["id"] = b.First().Breakdown,
                  ["value"] = Combine(aggregate, b.ToList()) }).ToList()
            : null})
        .ToList();

      string groupType = null;
      if(time) {
        buckets = buckets
          .OrderBy(x => x.Id != null && x.Id.Type != JTokenType.Null ? 0 : 1)
          .ThenBy(x => x.Id != null && x.Id.Type == JTokenType.Date ? (DateTime)x.Id : DateTime.MaxValue)
          .ToList();
        groupType = "time";
      } else if(optionSequence != null) {
        buckets = buckets
          .OrderBy(x => OptionSequenceSeat(optionSequence, KeyText(x.Id))).ToList();
        groupType = "option";
      } else buckets = buckets.OrderByDescending(x => x.Count).ThenBy(x => KeyText(x.Id),
        StringComparer.Ordinal).ToList();

      var array = new JArray();
      foreach (var bucket in buckets) {
        var item = new JObject { ["_id"] = bucket.Id ?? JValue.CreateNull() };
        if(withBreakdown) item["values"] = new JArray(bucket.Values);
        else item["value"] = bucket.Value;
        item["count"] = bucket.Count;
        array.Add(item);
      }

      return new JObject {["value"] = array, ["groupType"] = groupType};
    }

    /// <summary>
    /// The seat the <paramref name="optionSequence"/> gives a chosen <paramref name="value"/>
    /// (lower = earlier): a missing value <c>int.MaxValue</c>; a listed value its index in the list;
    /// with no list, or a value not listed, <c>int.MaxValue - 1</c>, just ahead of the missing ones.
    /// </summary>
    public static int OptionSequenceSeat(List<string> optionSequence, string value) {
      if(string.IsNullOrEmpty(value) || value == "\0") return int.MaxValue;
      if(optionSequence == null) return int.MaxValue - 1;
      var at = optionSequence.IndexOf(value);
      return at >= 0 ? at : int.MaxValue - 1;
    }

    private static string KeyText(JToken key) => key == null || key.Type == JTokenType.Null
      ? "\0"
      : key.Type == JTokenType.Date
        ? ((DateTime)key).ToString("o", CultureInfo.InvariantCulture)
        : key.ToString();

    /// <summary>
    /// The folded <c>value</c> of one group's <paramref name="rows"/> under
    /// <paramref name="aggregate"/>: <c>sum</c> the sum (no values = 0); <c>max</c>/<c>min</c> the
    /// extreme date or number (NULL values never counted; no values = null); <c>ave</c> the two-level
    /// <c>SUM(value)/SUM(count)</c> (0 count = null); anything else the group count.
    /// </summary>
    private static JToken Combine(string aggregate, List<SummaryRow> rows) {
      switch(aggregate) {
        case "sum":
          var sum = Number(rows.Select(x => x.Value), values => values.Sum());
          return sum.Type == JTokenType.Null ? new JValue(0L) : sum;
        case "max": return Extreme(rows.Select(x => x.Value), true);
        case "min": return Extreme(rows.Select(x => x.Value), false);
        case "ave":
          var total = rows.Where(x => x.Value != null && !(x.Value is DBNull))
            .Sum(x => Convert.ToDouble(x.Value, CultureInfo.InvariantCulture));
          var counts = rows.Where(x => x.ValueCount != null && !(x.ValueCount is DBNull))
            .Sum(x => Convert.ToInt64(x.ValueCount, CultureInfo.InvariantCulture));
          return counts == 0 ? JValue.CreateNull() : new JValue(total / counts);
        default: return new JValue(rows.Sum(x => x.Count));
      }
    }

    /// <summary>
    /// <paramref name="raw"/> folded by <paramref name="fold"/> (over the non-NULL <c>decimal</c>s) as a
    /// <see cref="JValue"/>; no values = null.
    /// </summary>
    private static JToken Number(IEnumerable<object> raw, Func<List<decimal>, decimal> fold) {
      var values = raw.Where(x => x != null && !(x is DBNull))
        .Select(x => Convert.ToDecimal(x, CultureInfo.InvariantCulture)).ToList();
      return values.Count == 0 ? JValue.CreateNull() : new JValue(fold(values));
    }

    /// <summary>
    /// The max/min of the non-NULL <paramref name="raw"/> as a <see cref="JValue"/> - dates as dates,
    /// other scalars as their decimal; no values = null.
    /// </summary>
    private static JToken Extreme(IEnumerable<object> raw, bool max) {
      var values = raw.Where(x => x != null && !(x is DBNull)).ToList();
      if(values.Count == 0) return JValue.CreateNull();
      if(values.All(x => x is DateTime)) {
        var dates = values.Cast<DateTime>().ToList();
        return new JValue(max ? dates.Max() : dates.Min());
      }
      var numbers = values.Select(x => Convert.ToDecimal(x, CultureInfo.InvariantCulture)).ToList();
      return new JValue(max ? numbers.Max() : numbers.Min());
    }

    /// <summary>
    /// <paramref name="raw"/> (a summary group/breakdown echo column) as its bucket
    /// <see cref="JToken"/> - a time date as-is (kind unspecified), state codes (trimmed) mapped
    /// through the binding's states with unlisted codes NULL, strings right-trimmed, everything else
    /// via <see cref="RowReader.Token"/>. NULL echoes as <see cref="JValue.CreateNull"/>.
    /// </summary>
    private static JToken KeyValue(SourceBinding binding, SummaryKeyInfo key, object raw) {
      if (raw == null || raw is DBNull) return JValue.CreateNull();
      if (key.IsTime && raw is DateTime) {
        return new JValue(DateTime.SpecifyKind((DateTime)raw, DateTimeKind.Unspecified));
      }
      if (key.IsState) {
        var code = Convert.ToString(raw, CultureInfo.InvariantCulture).Trim();
        return binding.States.TryGetValue(code, out var state)
          ? new JValue(state.Key) : JValue.CreateNull();
      }
      return raw is string text ? new JValue(text.TrimEnd()) : RowReader.Token(binding, key.Column, raw);
    }
  }
}
