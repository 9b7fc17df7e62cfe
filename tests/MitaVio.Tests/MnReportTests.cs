/*
 * Tests MnReport validation and how it builds its issue text. Photo tests cover slot placement,
 * moves, swaps and row removal, and the portable-media form media paths take in JSON. Legacy JSON
 * import and the MnReportFolder path are tested too. The other classes test MnPhotoHistory undo
 * and redo, and the order in which MnCompletion runs save, SAP and print.
 */
namespace MitaVio.Tests;

public class MnReportTests
{
    /// <summary>
    /// Single throws unless exactly one section has the name.
    /// </summary>
    static MnSection Section(MnReport report, string name) => report.Sections.Single(s => s.Name == name);

    [Fact]
    public void ReportValidatesAndBuildsItsIssueText()
    {
        var report = new MnReport();
        // Validation first needs the inspection type and TRP choice, then some content, then valid
        // rows.
        Assert.Equal(["Choose Inspection Type and TRP Available first."], report.Validate());
        report.InspectionType = "Return"; report.TrpAvailable = "No";
        Assert.Equal(["Add a photo or section details in Edit MN first."], report.Validate());
        Section(report, "Tool Damaged").Notes = "Scratched";
        var missing = Section(report, "Missing Components");
        // The CRLF inside the description becomes a space in the issue text at 407.
        missing.Rows.Add(new() { Quantity = "2", PartNumber = "4022.1", Description = "bolt\r\nM4" });
        // A quantity of 1.5 fails the positive whole number rule.
        missing.Rows.Add(new() { Quantity = "1.5", PartNumber = "4022.2" });
        Section(report, "Other Issues").OtherIssueTypes = ["Technical defect", "Out of Scope"];
        report.SyncCategories();
        Assert.Equal(["Missing Components: Quantity must be a positive whole number."], report.Validate());
        missing.Rows[1].Quantity = "1";
        Assert.Empty(report.Validate());
        Assert.False(report.SkipAttachment);

        report.UpdateIssue("Jane Doe", new DateTime(2026, 3, 2), true);
        // The header is "Created by name dd/MM/yyyy". Each section name is uppercased and
        // underlined with as many dashes as the heading is long. Component rows read as quantity x
        // - 12NC - description, with the description left out when it is empty. Other Issues
        // options are sorted.
        Assert.Equal("Created by Jane Doe 02/03/2026\r\n\r\nTOOL DAMAGED:\r\n-------------\r\nScratched\r\n\r\nMISSING COMPONENTS:\r\n-------------------\r\nQty - 12NC - Description\r\n2x - 4022.1 - bolt M4\r\n1x - 4022.2\r\n\r\nOTHER ISSUES:\r\n-------------\r\nOut of Scope\r\nTechnical defect", report.Issue);
        // Text typed by hand switches later updates to an "Updated by" header. The earlier note is
        // kept at the end under its own heading.
        report.Issue = "Hand note";
        report.UpdateIssue("Jane Doe", new DateTime(2026, 3, 2));
        report.UpdateIssue("Jane Doe", new DateTime(2026, 3, 2));
        Assert.StartsWith("Updated by", report.Issue);
        Assert.EndsWith("EXISTING NOTES BEFORE UPDATE:\r\n-----------------------------\r\nHand note", report.Issue);
        Assert.False(report.PrepareSaveText("Jane Doe", new DateTime(2026, 3, 2), false, false));
        // BuildText refuses an empty name.
        Assert.Throws<InvalidOperationException>(() => report.BuildText("", "", DateTime.Today, true));
        Section(report, "Other Issues").OtherIssueTypes = ["Bad"];
        Assert.Contains("Choose a valid Other Issues option.", report.Validate());
    }

    [Fact]
    public void PhotosTakeFreeSlotsSwapAndTravelAsPortablePaths()
    {
        var root = Path.Combine(Path.GetTempPath(), "mitavio-media");
        var report = new MnReport { InspectionType = "Stock", TrpAvailable = "Yes" };
        var tool = Section(report, "Tool Photos"); var damaged = Section(report, "Tool Damaged");
        MnPhoto Photo(string name) => new() { Path = Path.Combine(root, name), OriginalPath = "/elsewhere/" + name };
        var a = Photo("a.jpg"); var b = Photo("b.jpg"); var c = Photo("c.jpg");
        tool.AddPhoto(a); tool.AddPhoto(b); damaged.AddPhoto(c);
        tool.MovePhoto(a, 3);
        // Slots are zero-based with two per row, so slot 3 makes a second photo row.
        Assert.Equal((3, 1, 2), (a.Slot, b.Slot, tool.PhotoRowCount));
        // Slot 1 in the tool section belongs to b, so b swaps into c's old slot 0 in the damaged
        // section.
        report.MovePhoto(c, tool, 1);
        Assert.Equal((tool, damaged, 0), (report.Sections.Single(s => s.Photos.Contains(c)), report.Sections.Single(s => s.Photos.Contains(b)), b.Slot));
        // Removing row 0 drops c from slot 1, and a moves up from slot 3 to slot 1.
        tool.RemovePhotoRow(0);
        Assert.Equal([a], tool.Photos); Assert.Equal(1, a.Slot);
        Assert.Throws<ArgumentException>(() => report.MovePhoto(a, tool, -1));

        // Root is static, so the finally block resets it to keep other tests from seeing it.
        PortableMediaPaths.Root = root;
        try
        {
            var json = report.Serialize();
            // Paths under Root are written as portable-media: URIs, while OriginalPath is stored
            // as written.
            Assert.Contains("\"portable-media:/a.jpg\"", json); Assert.Contains("/elsewhere/a.jpg", json);
            Assert.Equal(a.Path, Section(report.Clone(), "Tool Photos").Photos.Single().Path);
            // A portable path that climbs out of Root is rejected.
            Assert.Throws<InvalidDataException>(() => MnReport.Deserialize(json.Replace("portable-media:/a.jpg", "portable-media:/../a.jpg")));
            PortableMediaPaths.Root = null;
            // Portable paths cannot be resolved without a Root.
            Assert.Throws<InvalidDataException>(() => MnReport.Deserialize(json));
        }
        finally { PortableMediaPaths.Root = null; }
    }

    [Fact]
    public void LegacyReportsImportTheirSummaries()
    {
        // Legacy notes are split at the first two " - " separators, so "bolt - long" stays whole
        // as the description.
        var legacy = MnReport.Deserialize("""{"Sections":[{"Name":"Missing Components","Notes":"2x - 4022.1 - bolt - long"},{"Name":"Packaging Damaged","Notes":"box torn"},{"Name":"Other Issues","OtherIssueTypes":["TUV Reject"]}]}""");
        Assert.Equal(("2", "4022.1", "bolt - long"), (legacy.Sections[0].Rows[0].Quantity, legacy.Sections[0].Rows[0].PartNumber, legacy.Sections[0].Rows[0].Description));
        Assert.Equal(("box torn", ""), (legacy.Sections[1].Rows.Single().Description, legacy.Sections[1].Rows.Single().Problem));
        // The legacy "TUV Reject" option is renamed to "CERT/CAL Reject", and on its own it sets
        // SkipAttachment.
        Assert.Equal(["CERT/CAL Reject"], legacy.Sections[2].OtherIssueTypes);
        Assert.True(MnReport.Deserialize("""{"Sections":[{"Name":"Other Issues","OtherIssueTypes":["TUV Reject"]}]}""").SkipAttachment);
        // An empty string gives a default report with its 8 sections.
        Assert.Equal(8, MnReport.Deserialize("").Sections.Count);
    }

    [Fact]
    public void ReportFolderFollowsTheFirstNameAndIsoWeek()
    {
        // The first name is taken after the comma in "Last, First Middle". 1 January 2027 falls in
        // ISO week 53 of 2026.
        Assert.Equal(Path.Combine("od", "Documents", "MN made by Jane", "2026", "53"), MnReportFolder.PathFor("od", " Doe, Jane Ann", new DateTime(2027, 1, 1)));
        // A colon in the name cannot go into a folder name and is refused.
        Assert.Throws<InvalidOperationException>(() => MnReportFolder.PathFor("od", "J:ane", DateTime.Today));
    }
}

public class MnPhotoHistoryTests
{
    [Fact]
    public void UndoAndRedoRestoreThePhotoLayout()
    {
        var report = new MnReport(); var section = report.Sections[1];
        var history = new MnPhotoHistory();
        var photo = new MnPhoto(); section.AddPhoto(photo);
        // Remember stores the layout before the move, along with the selection that Restore later
        // returns.
        history.Remember(report, section.Name, 0);
        section.MovePhoto(photo, 5);
        Assert.Equal(new MnPhotoHistory.Selection(section.Name, 0), history.Restore(report, section.Name, 5));
        // The undo put the photo back in slot 0 with one row, and it can now be redone.
        Assert.Equal((0, 1, false, true), (section.Photos.Single().Slot, section.PhotoRows, history.CanUndo, history.CanRedo));
        history.Restore(report, section.Name, 0, forward: true);
        // The redo puts the photo back in slot 5, which needs three rows.
        Assert.Equal((5, 3), (section.Photos.Single().Slot, section.PhotoRows));
        // Restore returns null when there is nothing left to restore in that direction.
        Assert.Null(history.Restore(report, section.Name, 0, forward: true));
        // 31 snapshots are recorded, but only 30 can be undone, so the history is capped at 30
        // steps.
        for (var i = 0; i < 31; i++) history.Remember(report, section.Name, i);
        var undone = 0; while (history.Restore(report, section.Name, 0) is not null) undone++;
        Assert.Equal(30, undone);
    }
}

public class MnCompletionTests
{
    [Fact]
    public async Task CompletionSavesThenRecordsThenPrints()
    {
        var steps = new List<string>();
        // Each step logs its name and reports the given success value.
        Func<Task<bool>> Step(string name, bool result) => () => { steps.Add(name); return Task.FromResult(result); };
        Func<Task> Sap = () => { steps.Add("sap"); return Task.CompletedTask; };
        // The run saves, records to SAP and then prints. Print returning false gives
        // PrintDidNotStart.
        Assert.Equal(MnCompletionResult.PrintDidNotStart, await MnCompletion.RunAsync(false, true, false, Step("save", true), Sap, Step("print", false)));
        Assert.Equal(["save", "sap", "print"], steps);
        steps.Clear();
        // A save that returns false ends the run as SaveCancelled.
        Assert.Equal(MnCompletionResult.SaveCancelled, await MnCompletion.RunAsync(false, true, false, Step("save", false), Sap, Step("print", true)));
        Assert.Equal(MnCompletionResult.Completed, await MnCompletion.RunAsync(true, true, true, Step("save", true), Sap, Step("print", true)));
        // With attachmentRequired false, the expected order is save, print, then SAP.
        Assert.Equal(MnCompletionResult.Completed, await MnCompletion.RunAsync(false, true, false, Step("save", true), Sap, Step("print", true), attachmentRequired: false));
        Assert.Equal(["save", "print", "sap"], steps);
        // This combination of flags is refused outright.
        await Assert.ThrowsAsync<InvalidOperationException>(() => MnCompletion.RunAsync(false, false, false, Step("save", true), Sap, Step("print", true), attachmentRequired: false));
    }
}
