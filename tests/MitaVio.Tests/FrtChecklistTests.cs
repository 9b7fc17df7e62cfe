namespace MitaVio.Tests;

public class FrtChecklistTests
{
    // Answers a full inspection: entry N/N/N, TRP present and matching, the given answers, every other shown question No, packaging correct.
    internal static FrtChecklist Full(params (string Key, bool Answer)[] answers)
    {
        var checklist = new FrtChecklist("NL10", "SERV.123.45678");
        foreach (var (key, answer) in new[] { ("out_of_scope", false), ("reticle", false), ("MN", false), ("trp", true), ("trp_match", true) }.Concat(answers))
            Assert.True(checklist.Choose(key, answer), key);
        while (checklist.Displayed.FirstOrDefault(q => q.Answer == 'U' && !q.Key.StartsWith("pkg_")) is { } open) checklist.Choose(open.Key, false);
        checklist.Choose("pkg_ok", true);
        return checklist;
    }

    [Fact]
    public void FullInspectionFinishesAndCalibrationKeepsItsAnswer()
    {
        var result = Full().Finish();
        Assert.Equal(("0003", "USAB"), (result.Sloc, result.Status));
        Assert.Equal("TCAL", Full(("cal", true), ("cal_exp", true), ("damaged", false)).Finish().Sloc);
    }
}
