/*
 * Drives FrtChecklist through its question graph and checks where it routes a tool. The helpers
 * answer the opening questions, fill every other displayed question with No and then pick a
 * packaging condition. Each test then checks one path: the SLOC and status that Finish returns,
 * the message ChecklistIncompleteException carries, how light mode and a scope change reset the
 * graph, manual reticle answers, and snapshot round trips. InspectionSessionTests and
 * HistoricalChecklistTests reuse InScope, Answer and Full.
 */
namespace MitaVio.Tests;

public class FrtChecklistTests
{
    /// <summary>
    /// Answering No to out_of_scope, reticle and MN opens the full inspection branch, where the TRP
    /// questions appear.
    /// </summary>
    internal static readonly (string, bool)[] InScope = [("out_of_scope", false), ("reticle", false), ("MN", false)];

    // Answers the given questions, every other shown question No, then the packaging condition (if any).
    internal static FrtChecklist Answer(FrtChecklist checklist, string? packaging, params (string Key, bool Answer)[] answers)
    {
        // Choose returns false when it rejects a key, and the key is passed as the assertion
        // message so a failure names the rejected question.
        foreach (var (key, answer) in answers) Assert.True(checklist.Choose(key, answer), key);
        while (checklist.Displayed.FirstOrDefault(q => q.Answer == 'U' && !q.Key.StartsWith("pkg_")) is { } open) checklist.Choose(open.Key, false);
        // The loop above skips pkg_ questions because they form one pick-one condition group.
        // Choosing one here answers that group, and the test at 79 shows the other options then
        // read 'N'.
        if (packaging is not null) checklist.Choose(packaging, true);
        return checklist;
    }

    /// <summary>
    /// The extra answers are chosen after the fixed ones, so a caller can add follow-up answers
    /// such as cal_exp on top of the standard full path.
    /// </summary>
    internal static FrtChecklist Full(params (string Key, bool Answer)[] answers) =>
        Answer(new FrtChecklist("NL10", "SERV.123.45678"), "pkg_ok", [.. InScope, ("trp", true), ("trp_match", true), .. answers]);

    /// <summary>
    /// Returns the message Finish throws, so a test can assert which completeness rule failed.
    /// </summary>
    static string Incomplete(FrtChecklist checklist) => Assert.Throws<ChecklistIncompleteException>(checklist.Finish).Message;

    [Fact]
    public void FullInspectionFinishesAndCalibrationKeepsItsAnswer()
    {
        // With TRP present and matching, packaging OK and everything else No, the tool goes to
        // SLOC 0003 with status USAB.
        var result = Full().Finish();
        Assert.Equal(("0003", "USAB"), (result.Sloc, result.Status));
        // Answering the calibration questions Yes sends the tool to TCAL even though damaged is
        // also answered No.
        Assert.Equal("TCAL", Full(("cal", true), ("cal_exp", true), ("damaged", false)).Finish().Sloc);
    }

    [Fact]
    public void TrpBranchesRouteTheTool()
    {
        // On a TRP mismatch no packaging condition is chosen, yet Finish still succeeds with D010,
        // so that branch does not ask about packaging.
        var mismatch = Answer(new("NL10", "SERV.123.45678"), null, [.. InScope, ("trp", true), ("trp_match", false)]);
        Assert.Equal("D010", mismatch.Finish().Sloc);
        // When there is no TRP on ZPACK but a matching physical TRP exists, the result tells the
        // user to create the TRP. Finish is called twice and gives the same result both times.
        var physical = Answer(new("NL10", "SERV.123.45678"), "pkg_ok", [.. InScope, ("trp", false), ("physical_trp", true), ("physical_match", true)]);
        Assert.Equal(("TRPC", "Create the TRP in ZPACK"), (physical.Finish().Sloc, physical.Finish().Heading));
        // With no TRP of either kind and no comparison information, the result heading says the
        // tool cannot be inspected.
        var nothing = Answer(new("NL10", "SERV.123.45678"), null, [.. InScope, ("trp", false), ("physical_trp", false), ("comparison_info", false)]);
        Assert.Equal("The tool cannot be inspected", nothing.Finish().Heading);
        var unanswered = new FrtChecklist("NL10", "SERV.123.45678");
        // Only trp is answered here, so the follow-up questions it reveals stay unanswered.
        foreach (var (key, answer) in InScope.Append(("trp", false))) unanswered.Choose(key, answer);
        Assert.Equal("Please answer every visible question.", Incomplete(unanswered));
    }

    [Fact]
    public void PackagingBranchNeedsAConditionAndItsKnown12nc()
    {
        var checklist = Answer(new("NL10", "SERV.123.45678"), null, [.. InScope, ("trp", true), ("trp_match", true)]);
        // Every question is answered except the packaging group, so this is the message Finish
        // gives.
        Assert.Equal("Select the condition of the required packaging.", Incomplete(checklist));
        checklist.Choose("pkg_damaged", true);
        // Choosing pkg_damaged reveals pkg_damaged_known, which is flagged Invalid until it is
        // answered.
        Assert.Equal("You did not select an option in each row", Incomplete(checklist));
        Assert.True(checklist.Q("pkg_damaged_known").Invalid);
        checklist.Choose("pkg_damaged_known", true);
        Assert.Equal(("TFLJ", 'N'), (checklist.Finish().Sloc, checklist.Q("pkg_ok").Answer));
    }

    [Fact]
    public void LightModeAndScopeChangeResetTheGraph()
    {
        // With out_of_scope and MN both Yes the checklist switches to LIGHT mode, finishes at 0005
        // and hides the TRP questions.
        var light = Answer(new("NL10", "SERV.123.45678"), "pkg_ok", ("out_of_scope", true), ("reticle", false), ("MN", true));
        Assert.Equal(("LIGHT", "0005", "Light inspection result"), (light.Mode, light.Finish().Sloc, light.Finish().Heading));
        Assert.False(light.Q("trp").Displayed);
        // Turning scope back to No clears the mode, resets MN to 'U' and shrinks the display to
        // the three opening questions.
        light.Choose("out_of_scope", false);
        Assert.Equal(("", 'U'), (light.Mode, light.Q("MN").Answer));
        Assert.Equal(["out_of_scope", "reticle", "MN"], light.Displayed.Select(q => q.Key));
    }

    [Fact]
    public void ManualReticleDecidesTheReticleDestination()
    {
        // SetManualReticle is refused while the reticle question has not been answered Yes.
        Assert.Throws<InvalidOperationException>(() => new FrtChecklist("NL10", "SERV.123.45678").SetManualReticle(new(false)));
        var reticle = new FrtChecklist("NL10", "SERV.123.45678");
        reticle.Choose("out_of_scope", false); reticle.Choose("reticle", true);
        Assert.Equal("Complete the reticle MN and date questions.", Incomplete(reticle));
        // A calibration date marked Due routes to TCAL with status CLBR, and the MN flag passed as
        // false is stored as the answer 'N'.
        reticle.SetManualReticle(new(false, Calibration: ReticleDateState.Due));
        Assert.Equal(("TCAL", "CLBR"), (reticle.Finish().Sloc, reticle.Finish().Status));
        Assert.Equal('N', reticle.Q("MN").Answer);
    }

    [Fact]
    public void SnapshotRestoresAReadOnlyChecklist()
    {
        // A snapshot is accepted only when it is exactly what Snapshot produced. An "R8:" string
        // of 32 Y characters is rejected, and so is a real snapshot with one character replaced.
        var snapshot = Full(("damaged", true), ("damage_12nc", true)).Snapshot();
        Assert.True(FrtChecklist.ValidSnapshot(snapshot));
        Assert.False(FrtChecklist.ValidSnapshot("R8:" + new string('Y', 32)));
        Assert.False(FrtChecklist.ValidSnapshot(snapshot.Replace('N', 'X')));
        var restored = new FrtChecklist("NL10", "SERV.123.45678");
        // A restored checklist reproduces the same snapshot but is read-only: Choose returns false
        // and Finish throws. An unknown version prefix is rejected with ArgumentException.
        restored.RestoreSnapshot(snapshot);
        Assert.Equal(snapshot, restored.Snapshot());
        Assert.False(restored.Choose("cg", true));
        Assert.Throws<InvalidOperationException>(restored.Finish);
        Assert.Throws<ArgumentException>(() => restored.RestoreSnapshot("R9:YYY"));
    }
}
