/*
 * Holds four text answers and two yes/no answers of a toolkit checklist, and converts them to and
 * from a seven-field semicolon string. Snapshot demands a complete checklist, PostingSnapshot
 * accepts a partial one, and Restore parses the string back.
 */
namespace MitaVio.Core;

public sealed class ToolkitChecklist
{
    public string Before { get; set; } = "";
    public string BomQuantity { get; set; } = "";
    public string InspectedQuantity { get; set; } = "";
    public string After { get; set; } = "";
    public bool? ReceivedMn { get; set; }
    public bool? ChangedMn { get; set; }

    /// <summary>
    /// False counts as answered; only null leaves a yes/no question open.
    /// </summary>
    public bool Complete => new[] {Before, BomQuantity, InspectedQuantity, After}
        .All(s => s.Length > 0)
        && ReceivedMn.HasValue
        && ChangedMn.HasValue;

    public string Snapshot()
    {
        if (!Complete) throw new InvalidOperationException("Still some of your data is not put in like it should be");
        return PostingSnapshot();
    }

    public static readonly string[] Statuses = {"NEWT", "USAB", "EXMP", "DEFA", "INCO", "CLBR", "CERT"};

    public string PostingSnapshot()
    {
        // A checklist with nothing entered gives an empty string rather than a record.
        if (new[] {Before, BomQuantity, InspectedQuantity, After}.All(string.IsNullOrEmpty) && ReceivedMn is null && ChangedMn is null)
            return "";
        if (new[] {Before, BomQuantity, InspectedQuantity, After}.Any(s => s.Contains(';')))
            throw new InvalidOperationException("Checklist values cannot contain semicolons.");
        // An unanswered question is written as "no", so Restore turns it into false, not null.
        return $"0x0;{Before};{BomQuantity};{InspectedQuantity};{After};{(ReceivedMn ?? false ? "yes" : "no")};{(ChangedMn ?? false ? "yes" : "no")}";
    }

    public static ToolkitChecklist Restore(string snapshot)
    {
        var p = snapshot.Split(';');
        // Semicolons are refused on write, so a valid snapshot splits into exactly seven parts; an
        // empty string splits into one part and is rejected.
        if (p.Length != 7 || p[0] != "0x0" || p[5] is not ("yes" or "no") || p[6] is not ("yes" or "no"))
            throw new InvalidOperationException("Unrecognized toolkit checklist snapshot.");
        return new() {
            Before = p[1], BomQuantity = p[2], InspectedQuantity = p[3], After = p[4],
            ReceivedMn = p[5] == "yes", ChangedMn = p[6] == "yes"
        };
    }
}
