/*
 * Holds computed inspection statistics and the notes shown with them. TrendBucket counts
 * completions in a time window and splits them by shift. InspectionMetrics derives excluded-record
 * counts by subtracting ranking and tool totals from Completed, and it also gives an OK rate and a
 * change against the previous period.
 */
namespace MitaVio.Core;

public sealed record TrendBucket(DateTime Start, DateTime End, int Count)
{
    /// <summary>
    /// Holds one count per shift, and each bucket gets its own array.
    /// </summary>
    public int[] Shifts { get; init; } = new int[3];
}

public sealed record InspectionMetrics(
    int Completed,
    int Inspectors,
    double? MedianMinutes,
    int Ok,
    int Nok,
    IReadOnlyList<KeyValuePair<string, int>> Ranking,
    IReadOnlyList<KeyValuePair<string, int>> Tools,
    IReadOnlyList<KeyValuePair<string, int>> Mix,
    IReadOnlyList<TrendBucket> Trend,
    string TrendMode,
    int PreviousCompleted)
{
    public IReadOnlyList<InspectionRecord> CompletedRows { get; init; } = Array.Empty<InspectionRecord>();

    /// <summary>
    /// For example, 40 completed records with ranking values that sum to 37 give 3.
    /// </summary>
    public int UnassignedRecords => Completed - Ranking.Sum(entry => entry.Value);
    public int MissingMaterialRecords => Completed - Tools.Sum(entry => entry.Value);
    public string RankingNote => "Ranked by volume; inspection types and complexity vary." +
        (UnassignedRecords > 0 ? "  Unassigned records excluded: " + UnassignedRecords : "");
    public string ToolsNote => MissingMaterialRecords == 0
        ? "By 12NC - selected period"
        : MissingMaterialRecords + (MissingMaterialRecords == 1 ? " record without a 12NC excluded" : " records without a 12NC excluded");
    /// <summary>
    /// Gives null when nothing was completed, which avoids dividing by zero.
    /// </summary>
    public double? OkRate => Completed == 0 ? null : 100.0 * Ok / Completed;
    /// <summary>
    /// With 12 completed and 10 previous, the ratio 0.2 formats as "+20%". A previous count of zero
    /// or less skips the division.
    /// </summary>
    public string Comparison => PreviousCompleted <= 0
        ? (Completed > 0 ? "No completions in previous period" : "No change from previous period")
        : ((double)(Completed - PreviousCompleted) / PreviousCompleted).ToString("+0%;-0%;0%") + " vs previous period";
}
