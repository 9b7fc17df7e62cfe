/*
 * Builds a fixed set of inspection records and checks InspectionAnalytics.Calculate for one period
 * and the period before it. It covers inspector ranking, OK and NOK counts, the workspace mix, and
 * trend buckets that change with the period length. The workspace filter and asOf cut-off are also
 * tested. It then checks InspectionLookupFilter matching against one row and
 * InspectionOutcome.IsOk.
 */
namespace MitaVio.Tests;

public class InspectionAnalyticsTests
{
    /// <summary>
    /// The duration is passed twice, once as the end offset and once as the minutes field.
    /// Delivery, serial and plant are fixed.
    /// </summary>
    static InspectionRecord Row(string workspace, string inspector, string material, string sloc, DateTime started, int minutes) =>
        new(0, workspace, inspector, started, started.AddMinutes(minutes), "51234567", material, "SN", "NL10", sloc, "", "", "", minutes);

    /// <summary>
    /// The rows test the edge cases: "ann " differs from "Ann" only in case and spacing, one row
    /// has no inspector or material, one falls before the period, one falls after it, and one has
    /// no end time.
    /// </summary>
    static readonly InspectionRecord[] Rows =
    [
        Row("Field service returns", "Ann", "SERV.1", "0003", new(2026, 3, 2, 8, 0, 0), 10),
        Row("Toolkits", "ann ", "serv.1", "0005", new(2026, 3, 3, 15, 0, 0), 4),
        Row("Vendor returns", "", "", "0003", new(2026, 3, 4, 2, 0, 0), 6),
        Row("Field service returns", "Bob", "SERV.2", "D010", new(2026, 3, 5, 10, 0, 0), 12),
        Row("Field service returns", "Bob", "SERV.2", "0003", new(2026, 2, 25, 10, 0, 0), 5),
        Row("Field service returns", "Bob", "SERV.2", "0003", new(2026, 3, 9, 10, 0, 0), 5),
        Row("Field service returns", "Bob", "SERV.2", "0003", new(2026, 3, 3, 10, 0, 0), 5) with { Ended = null },
    ];

    [Fact]
    public void DashboardMetricsCountThePeriod()
    {
        // Four rows are completed from 2 to 8 March, and the 08:00 row on 2 March is one of them
        // even though the start is 18:00. The unended row is left out. The median of 4, 6, 10 and
        // 12 is 8. Only 0003 counts as OK (two rows), while 0005 and D010 are NOK. The 25 February
        // row is the one previous completion, which gives +300%.
        var metrics = InspectionAnalytics.Calculate(Rows, new(2026, 3, 2, 18, 0, 0), new(2026, 3, 8), asOf: new(2026, 3, 10));
        Assert.Equal((4, 2, 8.0, 2, 2, 1), (metrics.Completed, metrics.Inspectors, metrics.MedianMinutes, metrics.Ok, metrics.Nok, metrics.PreviousCompleted));
        // "ann " is merged into Ann, and the row with a blank inspector is left out of the ranking
        // and counted in the note.
        Assert.Equal([KeyValuePair.Create("Ann", 2), KeyValuePair.Create("Bob", 1)], metrics.Ranking);
        Assert.Equal("Ranked by volume; inspection types and complexity vary.  Unassigned records excluded: 1", metrics.RankingNote);
        Assert.Equal(("1 record without a 12NC excluded", 50.0, "+300% vs previous period"), (metrics.ToolsNote, metrics.OkRate, metrics.Comparison));
        Assert.Equal([2, 1, 1], metrics.Mix.Select(m => m.Value));
        Assert.Equal(("day", 7), (metrics.TrendMode, metrics.Trend.Count));
        Assert.Equal([1, 1, 1, 1, 0, 0, 0], metrics.Trend.Select(b => b.Count));
        // Day index 2 is 4 March, and its 02:00 record falls in the third shift.
        Assert.Equal([0, 0, 1], metrics.Trend[2].Shifts);
        // Times of 08:00, 15:00, 02:00 and 10:00 give [2, 1, 1]. The unended row adds nothing.
        Assert.Equal([2, 1, 1], InspectionAnalytics.ShiftCounts(Rows.Take(4).Append(Rows[^1])));

        var cut = InspectionAnalytics.Calculate(Rows, new(2026, 3, 2), new(2026, 3, 8), "Field service returns", new(2026, 3, 4, 12, 0, 0));
        // With the Field service filter and asOf at noon on 4 March, only the 2 March row counts
        // in the period, against the 25 February row before it.
        Assert.Equal((1, 1, 6), (cut.Completed, cut.PreviousCompleted, cut.Trend.Count(b => b.Count == 0)));
        var empty = InspectionAnalytics.Calculate([], new(2026, 3, 2), new(2026, 3, 2));
        // A one-day period uses twelve 2-hour buckets. With no data the OK rate is null.
        Assert.Equal(("2-hour interval", 12, null, "No change from previous period"), (empty.TrendMode, empty.Trend.Count, empty.OkRate, empty.Comparison));
        Assert.Equal("month", InspectionAnalytics.Calculate([], new(2025, 1, 1), new(2025, 12, 31)).TrendMode);
        Assert.Throws<ArgumentException>(() => InspectionAnalytics.Calculate(Rows, new(2026, 3, 2), new(2026, 3, 1)));
    }

    [Fact]
    public void LookupFilterAndOutcomeReadTheRow()
    {
        var row = Rows[0];
        // Inspector, serial and material match without regard to case, and a delivery number with
        // leading zeros still matches. The row ended at 08:10, so the To bound is checked against
        // the end time.
        Assert.True(new InspectionLookupFilter("ANN", "0051234567", "sn", "serv.1", new(2026, 3, 2), new(2026, 3, 2, 8, 10, 0)).Matches(row));
        Assert.False(new InspectionLookupFilter(Delivery: "5123456x").Matches(row));
        Assert.False(new InspectionLookupFilter(To: new(2026, 3, 2, 8, 9, 0)).Matches(row));
        // The unended row fails a From filter.
        Assert.False(new InspectionLookupFilter(From: new(2026, 3, 1)).Matches(Rows[^1]));
        // IsOk trims spaces, accepts only exactly 0003 and returns false for null.
        Assert.Equal([true, false, false], new[] { " 0003 ", "0003A", null }.Select(InspectionOutcome.IsOk));
    }
}
