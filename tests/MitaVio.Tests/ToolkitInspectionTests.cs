/*
 * These tests cover drafting, restoring, resuming and validating a toolkit inspection, and the
 * toolkit checklist snapshot format. A FakeTimeProvider makes the start times and elapsed minutes
 * exact. Filled builds a toolkit that passes validation against the demo catalog, and each test
 * then changes it.
 */
using Microsoft.Extensions.Time.Testing;

namespace MitaVio.Tests;

public class ToolkitInspectionTests
{
    /// <summary>
    /// The optional clock is handed to the inspection, so callers can control the start time and
    /// elapsed minutes.
    /// </summary>
    internal static ToolkitInspection Filled(TimeProvider? clock = null)
    {
        var toolkit = new ToolkitInspection(clock) { Material = "4022.502.80123", DeliveryNumber = "81234567", SerialNumber = "TK-1", ReceivingPlant = "NL10", MaintenancePlant = "NL05", Sloc = "0003" };
        toolkit.Checklist = new() { Before = "NEWT", BomQuantity = "5", InspectedQuantity = "5", After = "USAB", ReceivedMn = false, ChangedMn = true };
        return toolkit;
    }

    [Fact]
    public void ToolkitInspectionDraftsResumesAndValidates()
    {
        var clock = new FakeTimeProvider(new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero));
        var toolkit = Filled(clock);
        Assert.Empty(toolkit.Validate(ReferenceCatalog.Demo, true));
        // Snapshot layout: a version tag, then Before, BOM quantity, inspected quantity, After,
        // and the received and changed notification flags as no/yes.
        Assert.Equal("0x0;NEWT;5;5;USAB;no;yes", toolkit.Checklist.Snapshot());
        clock.Advance(TimeSpan.FromMinutes(7));
        var draft = toolkit.Draft();
        // The draft was taken before this edit, so Restore still shows USAB: the draft does not
        // follow later changes.
        toolkit.Checklist.After = "DEFA";
        Assert.Equal("USAB", ToolkitInspection.Restore(draft, clock).Checklist.After);
        clock.Advance(TimeSpan.FromHours(1));
        // Resuming an hour later carries only the 7 drafted minutes and restarts Started at the
        // current clock time.
        var resumed = ToolkitInspection.Resume(draft, clock);
        Assert.Equal((7, clock.GetLocalNow(), "TK-1"), (resumed.PreviousMinutes, resumed.Started, resumed.SerialNumber));
        resumed.SerialNumber = "TK-2";
        // After the serial number changes, the checklist no longer reports complete, although the
        // inspection still has input.
        Assert.False(resumed.Checklist.Complete);
        Assert.True(resumed.HasInput);
        Assert.False(new ToolkitInspection().HasInput);

        var wrong = new ToolkitInspection { Material = "4022.502.79123", DeliveryNumber = "9999999999", ReceivingPlant = "NL10", MaintenancePlant = "XX", Inspector = "Nobody" };
        // Errors come in a fixed order, and the sloc check runs when the flag is true.
        Assert.Equal(["Not a correct toolkit 12NC.", "Delivery Number must be numeric and start with 5 or 8.", "Serial Number is still empty!", "Maintenance plant is not valid.", "Inspector is not valid.", "Sloc is not valid."],
            wrong.Validate(ReferenceCatalog.Demo, true));
        // When the catalog allows plant XX and the flag is false, three of the errors remain.
        Assert.Equal(3, wrong.Validate(ReferenceCatalog.Demo with { MaintenancePlants = ["XX"] }, false).Count());
    }

    [Fact]
    public void ToolkitChecklistSnapshotsAndRestores()
    {
        var checklist = new ToolkitChecklist { Before = "NEWT" };
        // Snapshot requires a complete checklist, while PostingSnapshot accepts a partial one with
        // empty fields; a wholly empty checklist posts as "".
        Assert.Equal("Still some of your data is not put in like it should be", Assert.Throws<InvalidOperationException>(checklist.Snapshot).Message);
        Assert.Equal("0x0;NEWT;;;;no;no", checklist.PostingSnapshot());
        Assert.Equal("", new ToolkitChecklist().PostingSnapshot());
        checklist.After = "a;b";
        // A semicolon inside a value is refused because it is the field separator.
        Assert.Throws<InvalidOperationException>(checklist.PostingSnapshot);
        var restored = ToolkitChecklist.Restore("0x0;NEWT;;;;no;yes");
        Assert.Equal(("NEWT", false, true), (restored.Before, restored.ReceivedMn, restored.ChangedMn));
        // Any version tag other than 0x0 is refused.
        Assert.Equal("Unrecognized toolkit checklist snapshot.", Assert.Throws<InvalidOperationException>(() => ToolkitChecklist.Restore("0x1;a;b;c;d;no;no")).Message);
    }
}
