/*
 * Checks AutoMnRequest's validation messages and AutoMnWorkflow's recovery record in a temporary
 * folder. A successful run creates the MN once, and a later workflow for the same tool and
 * fingerprint returns that number without creating it again. When reading back fails after
 * creation, a pending record blocks that fingerprint until ResolveReviewed accepts the number
 * checked in SAP.
 */
namespace MitaVio.Tests;

public sealed class AutoMnWorkflowTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    static readonly SapIdentity Identity = new("1", "P01", "100", "me");
    static readonly SapFrtData Tool = SapComplianceTests.Sap(null) with { Serial = "000123" };
    static readonly AutoMnRequest Request = new("Damaged", "The tool is damaged.");
    public void Dispose() => Directory.Delete(folder, true);

    static string Refusal(Action action) => Assert.Throws<InvalidOperationException>(action).Message;

    [Fact]
    public void RequestValidationNamesTheMistake()
    {
        Request.Validate();
        Assert.Equal("Short Description is still empty!", Refusal(() => new AutoMnRequest(" ", "x").Validate()));
        Assert.Equal("Short Description: maximum 40 characters.", Refusal(() => new AutoMnRequest(new string('x', 41), "x").Validate()));
        Assert.Equal("Full Description is still empty!", Refusal(() => new AutoMnRequest("x", "").Validate()));
        Assert.StartsWith("Select an existing PDF", Refusal(() => new AutoMnRequest("x", "y", Path.Combine(folder, "missing.pdf")).Validate()));
    }

    [Fact]
    public void AutoMnIsCreatedOnceAndAFailedAttemptWaitsForReview()
    {
        var draft = InspectionSessionTests.Fill(new InspectionSession("Demo Inspector")).Draft();
        var fingerprint = AutoMnWorkflow.Fingerprint(draft, Request);
        var workflow = new AutoMnWorkflow(folder, Identity, "serv.123.45678", "123");
        var steps = new List<string>();
        // Runs the workflow with the given create and readback steps, logging each readback,
        // upload and verify into steps.
        string Run(string print, Func<SapFrtData, string> create, Action<string>? readback = null) =>
            workflow.Run(print, Request, () => Tool, create, readback ?? (n => steps.Add("read " + n)), n => steps.Add("upload"), () => steps.Add("verify"));
        // The create step answers 100 only when it receives the tool with serial 000123, and the
        // steps show a readback before and after verification.
        Assert.Equal("100", Run(fingerprint, tool => tool.Serial == "000123" ? "100" : ""));
        Assert.Equal(["read 100", "verify", "read 100"], steps);
        // Upper-case material and a zero-padded serial still find the earlier result, since the
        // create step here would throw if called.
        workflow = new AutoMnWorkflow(folder, Identity, "SERV.123.45678", "000123");
        Assert.Equal("100", Run(fingerprint, _ => throw new InvalidOperationException("created twice")));
        Assert.Throws<ArgumentException>(() => Run("ABC", _ => "1"));

        var retry = AutoMnWorkflow.Fingerprint(draft, Request with { FullText = "Other" });
        Assert.NotEqual(fingerprint, retry);
        // Create returns 200 and the readback then throws, so the refusal starts with that error
        // and warns the MN may already exist.
        Assert.StartsWith("SAP closed\nThe MN may already exist.", Refusal(() => Run(retry, _ => "200", _ => throw new IOException("SAP closed"))));
        // While the pending record exists, a new attempt is refused for review even though its
        // create step would succeed.
        Assert.Contains("needs review", Refusal(() => Run(retry, _ => "300")));
        Assert.Contains("did not return a valid", Refusal(() => new AutoMnWorkflow(folder, Identity, "X", "1").Run(retry, Request, () => Tool, _ => "12A", _ => { }, _ => { }, () => { })));

        // The pending record holds the number created before the failure.
        var contents = File.ReadAllText(workflow.PendingPath);
        Assert.Equal("200", workflow.ReadPending(contents).CreatedNumber);
        Assert.Contains("manual support", Refusal(() => workflow.ReadPending("{")));
        Assert.Equal("Enter what you checked in SAP.", Refusal(() => workflow.ResolveReviewed(contents, true, "200", " ")));
        Assert.StartsWith("A created MN number was recorded", Refusal(() => workflow.ResolveReviewed(contents, false, "", "Checked")));
        Assert.Equal("Enter the recorded MN number you verified in SAP.", Refusal(() => workflow.ResolveReviewed(contents, true, "201", "Checked")));
        // Resolving needs the record text exactly as stored: one extra space is refused.
        Assert.StartsWith("The recovery record changed", Refusal(() => workflow.ResolveReviewed(contents + " ", true, "200", "Checked")));
        workflow.ResolveReviewed(contents, true, "200", "Checked in SAP");
        Assert.False(File.Exists(workflow.PendingPath));
        // After review the recorded 200 is returned and the create step's 300 is not used.
        Assert.Equal("200", Run(retry, _ => "300"));
    }
}
