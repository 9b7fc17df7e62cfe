/*
 * Summarizes completed inspection records over an inclusive date range. Calculate filters by
 * workspace, keeps rows ended before a cutoff, and derives counts, a median duration, pass and
 * fail totals, inspector and material tallies and an earlier-window count. BuildTrend splits the
 * range into buckets, each broken down by shift through ShiftCounts and ShiftIndex.
 */
namespace MitaVio.Core;

/// <summary>Operational analytics for inspection orders. Times are local <see cref="DateTime" /> values; periods are inclusive and skip malformed rows.</summary>
public static class InspectionAnalytics
{
    public static readonly string[] ShiftNames = ["Morning", "Evening", "Outside shifts"];

    /// <summary>
    /// Hours 6–14 give 0, 15–23 give 1 and 0–5 give 2, matching the order of ShiftNames; 15:00 is
    /// Evening.
    /// </summary>
    public static int ShiftIndex(DateTime time) => time.Hour >= 6 && time.Hour < 15 ? 0 : time.Hour >= 15 ? 1 : 2;

    public static int[] ShiftCounts(IEnumerable<InspectionRecord> rows)
    {
        var shifts = new int[3];
        foreach (var row in rows)
        {
            if (row.Ended is { } end)
                shifts[ShiftIndex(end)]++;
        }

        return shifts;
    }

    public static InspectionMetrics Calculate(
        IEnumerable<InspectionRecord> records,
        DateTime from,
        DateTime through,
        string? workspace = null,
        DateTime? asOf = null)
    {
        if (from.Date > through.Date)
            throw new ArgumentException("From date must be on or before To date.");
        var start = from.Date;
        var end = through.Date.AddDays(1);
        // Counting stops at the day after through or at asOf (default now), whichever is earlier,
        // but never before start.
        var cutoff = end < (asOf ?? DateTime.Now) ? end : asOf ?? DateTime.Now;
        if (cutoff < start)
            cutoff = start;
        // The prior window ends at start, spans the range's length in days, and is trimmed to the
        // same elapsed time: a seven-day range with asOf 3.5 days in compares against the first
        // 3.5 of the previous seven days.
        var priorStart = start.AddDays(-(end - start).Days);
        var priorEnd = priorStart + (cutoff - start);
        var all = records.Where(r => workspace is null || r.Workspace == workspace).ToArray();
        var previous = all.Count(r => r.Ended >= priorStart && r.Ended < priorEnd);
        var rows = all.Where(r => r.Ended >= start && r.Ended < cutoff).ToArray();
        // Minutes come from whole seconds; rows with an unset start or a start after the end are
        // left out.
        var durations = rows.Where(r => r.Started != DateTime.MinValue && r.Started <= r.Ended).Select(r => (r.Ended!.Value.Ticks / TimeSpan.TicksPerSecond - r.Started.Ticks / TimeSpan.TicksPerSecond) / 60.0).Order().ToArray();
        // An even count averages the two middle values, so 2, 4, 6 and 10 give 5.
        double? median = durations.Length > 0 ? durations.Length % 2 == 0 ? (durations[durations.Length / 2 - 1] + durations[durations.Length / 2]) / 2.0 : durations[durations.Length / 2] : null;
        var ok = rows.Count(r => InspectionOutcome.IsOk(r.Sloc));
        var inspectors = Distinct(rows.Where(r => !string.IsNullOrWhiteSpace(r.Inspector)), r => r.Inspector.Trim());
        // Buckets span the full range rather than the cutoff, so periods not yet reached stay
        // empty.
        var (buckets, interval) = BuildTrend(rows, from.Date, through.Date.AddDays(1));
        return new(
            rows.Length, inspectors.Length, median, ok, rows.Length - ok,
            inspectors, Distinct(rows.Where(r => !string.IsNullOrWhiteSpace(r.Material)), r => r.Material.Trim()),
            new[] { "Field service returns", "Toolkits", "Vendor returns" }.Select(name => KeyValuePair.Create(name, rows.Count(r => r.Workspace == name))).ToArray(),
            buckets, interval, previous) { CompletedRows = rows };
    }

    static (IReadOnlyList<TrendBucket> Buckets, string Interval) BuildTrend(InspectionRecord[] rows, DateTime start, DateTime end)
    {
        var days = (end - start).Days;
        // One day gives twelve 2-hour buckets, up to 31 days daily ones, up to 180 weekly ones,
        // and longer ranges monthly ones.
        var interval = days == 1 ? "2-hour interval" : days > 180 ? "month" : days > 31 ? "week" : "day";
        var points = new List<DateTime>();
        if (interval == "month")
        {
            // Points are start, each following first of month, then end, so the outer months can
            // be partial; needing more than 31 points falls back to 24 equal slices.
            var cursor = start;
            while (cursor < end && points.Count < 31)
            {
                points.Add(cursor);
                cursor = new DateTime(cursor.Year, cursor.Month, 1).AddMonths(1);
            }

            if (cursor < end)
            {
                interval = "interval";
                points.Clear();
            }
            else
            {
                points.Add(end);
            }
        }

        if (interval != "month")
        {
            // Weeks round up: 45 days gives seven buckets, the last only three days long because a
            // point past end is clamped to it.
            var width = interval == "2-hour interval" ? 12 : interval == "week" ? (days + 6) / 7 : interval == "interval" ? 24 : days;
            for (var i = 0; i <= width; i++)
            {
                var point = interval == "2-hour interval" ? start.AddHours(i * 2) : interval == "day" ? start.AddDays(i) : interval == "week" ? start.AddDays(i * 7) : start.AddTicks((long)((end - start).Ticks * (i / (double)width)));
                points.Add(point > end ? end : point);
            }
        }

        return (Enumerable.Range(0, points.Count - 1).Select(i => new TrendBucket(points[i], points[i + 1], rows.Count(r => r.Ended >= points[i] && r.Ended < points[i + 1]))
        {
            Shifts = ShiftCounts(rows.Where(r => r.Ended >= points[i] && r.Ended < points[i + 1]))
        }).ToArray(), interval);
    }

    /// <summary>
    /// Groups keys ignoring case and orders them by count descending, then by key.
    /// </summary>
    internal static KeyValuePair<string, int>[] Distinct(IEnumerable<InspectionRecord> items, Func<InspectionRecord, string> key) => items.GroupBy(key, StringComparer.OrdinalIgnoreCase).Select(g => KeyValuePair.Create(g.Key, g.Count())).OrderByDescending(p => p.Value).ThenBy(p => p.Key).ToArray();

}
