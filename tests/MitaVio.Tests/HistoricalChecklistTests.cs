/*
 * Checks that HistoricalChecklist turns stored checklist strings into question and answer pairs.
 * It covers quoted FRT snapshots, R6 snapshots and numeric legacy codes, and the toolkit format
 * with six semicolon-separated answers after a leading field. It also checks the error messages
 * for an unknown version, an over-long code and a non-hexadecimal value.
 */
namespace MitaVio.Tests;

public class HistoricalChecklistTests
{
    [Fact]
    public void FrtSnapshotsAndLegacyCodesDecodeToAnswers()
    {
        // Surrounding single quotes around a stored snapshot are tolerated.
        var answers = HistoricalChecklist.DecodeFrt("'" + FrtChecklistTests.Full(("cg", true)).Snapshot() + "'", "NL10", "SERV.123.45678");
        Assert.Equal(("Is the tool Out of Scope?", "No"), (answers[0].Question, answers[0].Answer));
        Assert.Contains(answers, a => a.Question.StartsWith("Does the tool have CG") && a.Answer == "Yes");
        // The 25 U characters in this R6 string decode to 24 answers of "Not answered".
        Assert.Equal(24, HistoricalChecklist.DecodeFrt("R6:" + new string('U', 25), "NL10", "x").Count(a => a.Answer == "Not answered"));
        var legacy = HistoricalChecklist.DecodeFrt("2001", "NL10", "x");
        // The legacy code 2001 decodes to 14 answers, and only the two questions listed below read
        // Yes.
        Assert.Equal(14, legacy.Count);
        Assert.Equal(["Does it have TRP on ZPACK?", "Is there NXE, NXT or EUV within the description?"], legacy.Where(a => a.Answer == "Yes").Select(a => a.Question));
        Assert.Equal(21, HistoricalChecklist.DecodeFrt("5x1fffff", "NL10", "x").Count(a => a.Answer == "Yes"));
        Assert.Equal("Unsupported legacy checklist version.", Assert.Throws<InvalidOperationException>(() => HistoricalChecklist.DecodeFrt("6X1", "NL10", "x")).Message);
        // These cases show the three separate failures: version 6 is unsupported, 4000 is too long
        // for its version, and G is not hexadecimal.
        Assert.Equal("Legacy checklist exceeds its version length.", Assert.Throws<InvalidOperationException>(() => HistoricalChecklist.DecodeFrt("4000", "NL10", "x")).Message);
        Assert.Equal("Invalid legacy checklist hexadecimal value.", Assert.Throws<InvalidOperationException>(() => HistoricalChecklist.DecodeFrt("R9:G", "NL10", "x")).Message);
    }

    [Fact]
    public void ToolkitSnapshotDecodesToItsSixAnswers()
    {
        // The lowercase yes and no become "Yes" and "No", and the other fields pass through
        // unchanged.
        Assert.Equal(["NEWT", "5", "4", "INCO", "Yes", "No"], HistoricalChecklist.DecodeToolkit("0x0;NEWT;5;4;INCO;yes;no").Select(a => a.Answer));
        // Only five answers are present here, so decoding fails.
        Assert.Throws<InvalidOperationException>(() => HistoricalChecklist.DecodeToolkit("0x0;NEWT;5;4;INCO;yes"));
    }
}
