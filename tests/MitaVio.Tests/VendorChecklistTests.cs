/*
 * These tests check the vendor-returns checklist: decoding a compact answer snapshot, listing
 * missing answers in a fixed order, and the routing applied by Finish, ChooseTrp and
 * ChooseTrpPrompt. Callbacks answer the yes/no questions the checklist asks along the way, so a
 * test can record each prompt and script the answers.
 */
namespace MitaVio.Tests;

public class VendorChecklistTests
{
    [Fact]
    public void SnapshotDecodesIntoAFinishedChecklistAndRefusesAnythingElse()
    {
        // A snapshot is ten Y/N answer letters, a semicolon, and the PRR value.
        var checklist = VendorSnapshot.Decode("NNYNNNNNNN;OK");
        Assert.Empty(checklist.MissingAnswers());
        Assert.Equal("0003", checklist.Finish(_ => false).Sloc);
        // An empty string, a missing PRR, an unknown letter, nine letters, or an unknown PRR all
        // fail with the same message.
        foreach (var bad in new[] { "", "NNYNNNNNNN", "NNYNNNNNNX;OK", "NNYNNNNNN;OK", "NNYNNNNNNN;MAYBE" })
            Assert.Equal("Unrecognized vendor checklist snapshot.", Assert.Throws<InvalidOperationException>(() => VendorSnapshot.Decode(bad)).Message);
    }
}

public class VendorRulesTests
{
    [Fact]
    public void FinishAppliesTheVendorOrder()
    {
        var checklist = new VendorChecklist();
        // A fresh checklist lists every required key in this order, with PRR last.
        Assert.Equal(["wrong_12nc", "u3", "zmec_info", "damages", "missing", "packaging", "clbr", "cert", "cleanroom", "PRR"], checklist.MissingAnswers());
        Assert.Equal("You did not select an option in each row", Assert.Throws<InvalidOperationException>(() => checklist.Finish(_ => true)).Message);
        // This snapshot makes the documents question appear and leaves it unanswered; answering No
        // finishes at DMRP as a warning.
        checklist = VendorSnapshot.Decode("NNYNNNYNUN;OK");
        Assert.Equal(["doc"], checklist.MissingAnswers());
        checklist.Choose("doc", false);
        Assert.Equal(("Missing calibration documents/tags.", "DMRP", VendorSeverity.Warning), (checklist.Finish(_ => true).Heading, checklist.Finish(_ => true).Sloc, checklist.Finish(_ => true).Severity));
        checklist.Choose("clbr", false); checklist.Choose("cert", false);
        // Answering No to both clbr and cert hides the documents question and clears its answer to
        // null.
        Assert.Equal((false, null), (checklist.DocumentsVisible, checklist.Answers["doc"]));
        var questions = new List<string>();
        // Finish asks about missing components exactly once, and a Yes routes the tool to TFLJ.
        Assert.Equal("TFLJ", VendorSnapshot.Decode("NNYNYNNNNN;OK").Finish(q => { questions.Add(q); return true; }).Sloc);
        Assert.Equal(["Missing components with known 12NC?"], questions);
        // For the same snapshot, a No answer gives 3003 and a Yes gives no sloc.
        Assert.Equal(("3003", null), (VendorSnapshot.Decode("NNYNNNNNNY;OK").Finish(_ => false).Sloc, VendorSnapshot.Decode("NNYNNNNNNY;OK").Finish(_ => true).Sloc));
        var nff = VendorSnapshot.Decode("NNYNNNNNNN;NOK"); nff.ChoosePrr("NFF");
        // A PRR of NFF keeps the checklist open; changing it to OK finishes at 0003.
        Assert.True(nff.Finish(_ => false).StayOpen);
        nff.ChoosePrr("OK");
        Assert.Equal("0003", nff.Finish(_ => false).Sloc);
        Assert.Equal("DMRP", VendorSnapshot.Decode("NNYNNNNNNN;NOK").Finish(_ => false).Sloc);
        Assert.Equal("D010", VendorSnapshot.Decode("YNYNNNNNNN;NFF").Finish(_ => false).Sloc);
        // PRR values are case-sensitive, and unknown question keys are rejected.
        Assert.Throws<ArgumentException>(() => nff.ChoosePrr("ok"));
        Assert.Throws<ArgumentException>(() => nff.Choose("colour", true));
    }

    [Fact]
    public void TrpQuestionsRouteToolsWithAndWithoutAZpackTrp()
    {
        var checklist = new VendorChecklist();
        checklist.Choose("cert", true);
        // After cert is answered Yes, a matching TRP continues and makes the documents question
        // visible and required.
        Assert.Equal("Continue", checklist.ChooseTrp(true, _ => true).Heading);
        Assert.Equal((true, true), (checklist.DocumentsVisible, checklist.MissingAnswers().Contains("doc")));
        var mismatch = checklist.ChooseTrp(true, _ => false);
        // A mismatch routes to 0005 as critical and hides the main questions; a null answer
        // returns no result.
        Assert.Equal(("0005", VendorSeverity.Critical, false), (mismatch.Sloc, mismatch.Severity, checklist.MainQuestionsVisible));
        Assert.Null(checklist.ChooseTrp(true, _ => null));

        var prompts = new List<VendorPrompt>();
        // Ask runs a fresh checklist with scripted answers and records every prompt; a prompt
        // beyond the scripted answers would make Dequeue throw.
        VendorResult Ask(params bool?[] answers) { prompts.Clear(); var queue = new Queue<bool?>(answers); return new VendorChecklist().ChooseTrpPrompt(false, p => { prompts.Add(p); return queue.Dequeue(); }); }
        var matching = Ask(true, true, true, false, false, false);
        Assert.Equal(("TRPC", "Tool does match with Physical TRP"), (matching.Sloc, matching.Heading));
        // The first prompt carries no physical TRP value, and the next two carry true.
        Assert.Equal([null, true, true], prompts.Take(3).Select(p => p.PhysicalTrp));
        Assert.Equal("Is tool matching with Physical TRP", prompts[1].Question);
        Assert.Equal("TFLJ", Ask(true, true, true, false, true, true).Sloc);
        Assert.Equal(("0005", true), (Ask(false, false, true).Sloc, Ask(false, false, true).GenerateMn));
        Assert.Equal("DMRP", Ask(false, true, false, true, true, false).Sloc);
        Assert.Equal("TRPC", Ask(false, true, false, false, false, true).Sloc);
        // A null first answer returns no result, but a null on a later question throws.
        Assert.Null(Ask([null]));
        Assert.Equal("This question requires Yes or No.", Assert.Throws<InvalidOperationException>(() => Ask(true, null)).Message);
    }
}
