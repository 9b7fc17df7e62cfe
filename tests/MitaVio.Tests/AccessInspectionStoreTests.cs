/*
 * Runs AccessInspectionStore against the fresh local database that AccessTests builds for each
 * test, checking its contract through public calls. Drafts save with rising revisions and refuse
 * stale copies. Posting refuses mismatched content and returns the same id when repeated. Lookups
 * filter, sort and cap their input, and toolkit drafts carry their start times into the post. A
 * heartbeat for a machine already listed replaces its row, and rows inserted straight into backend
 * tables drive notifications, mail templates and delivery lookups. Expected values follow from the
 * rows that Inspection, Post and Execute put in.
 */
using System.Data.OleDb;
using System.Globalization;
using MitaVio.Access;
using Microsoft.Extensions.Time.Testing;

namespace MitaVio.Tests;

public class AccessInspectionStoreTests : AccessTests
{
    const string Frt = "Field service returns";

    /// <summary>
    /// Gives the message of the InvalidOperationException that the action must throw; the test
    /// fails if it throws another type or nothing.
    /// </summary>
    static string Refusal(Action action) => Assert.Throws<InvalidOperationException>(action).Message;

    [Fact]
    public void FrtAndVendorDraftsSaveReloadAndImportLegacyRows()
    {
        var session = Inspection();
        session.DraftRevision = Store.SaveDraft(session.Draft());
        // This copy keeps the revision from the first save, so once the second save moves the
        // stored revision on (to 2, as checked below), saving it is refused as changed in another
        // window.
        var stale = session.Draft();
        session.Notes = "second save";
        session.DraftRevision = Store.SaveDraft(session.Draft());
        var reloaded = Store.ReloadDraft(session.SessionId)!;
        Assert.Equal((2, "second save", session.Checklist!.Snapshot()), (reloaded.Revision, reloaded.Notes, InspectionSession.Restore(reloaded).Checklist!.Snapshot()));
        Assert.StartsWith("This draft changed in another window.", Refusal(() => Store.SaveDraft(stale)));
        // A saved but unposted FRT draft already shows in history, tagged Draft with storage
        // location D008.
        Assert.Equal(("Draft", "D008"), (Store.History(Frt).Single().Tag, Store.History(Frt).Single().Sloc));

        var vendor = new InspectionSession("Demo Inspector") { Workspace = "Vendor returns", DeliveryNumber = "81234567", Material = "SERV.1.2", SerialNumber = "V-1", Plant = "NL10", VendorSnapshot = "NNYNNNNNNN;OK" };
        Store.SaveDraft(vendor.Draft());
        Assert.Equal("0008", Store.History("Vendor returns").Single().Sloc);
        // A row inserted directly, as an older program would leave it, with no session id;
        // LoadDrafts must still list it, with revision 1, its total_time of 20 as PreviousMinutes,
        // and a session id that stays the same on the next load.
        Execute("INSERT INTO [Field service returns] ([inspector],[start],[delivery_number],[12NC],[serial_number],[plant],[sloc],[tag],[total_time]) VALUES (?,?,?,?,?,?,?,?,?)",
            "Demo Inspector 2", new DateTime(2026, 3, 2, 9, 0, 0), 51234567, "SERV.123.45678", "OLD-1", "NL10", "D008", "Draft", 20);
        var drafts = Store.LoadDrafts();
        Assert.Equal(["OLD-1", "V-1", "SN-1"], drafts.Select(d => d.SerialNumber));
        Assert.Equal((1, 20, "Demo Inspector 2"), (drafts[0].Revision, drafts[0].PreviousMinutes, drafts[0].Inspector));
        Assert.Equal(drafts[0].SessionId, Store.LoadDrafts()[0].SessionId);
        Assert.Null(Store.ReloadDraft(Guid.NewGuid()));
        // A delivery number that is not numeric is refused on save.
        Assert.Throws<InvalidOperationException>(() => Store.SaveDraft(vendor.Draft() with { SessionId = Guid.NewGuid(), DeliveryNumber = "5x" }));
    }

    [Fact]
    public void PostingIsIdempotentAndRefusesChangedContent()
    {
        var session = Inspection();
        var snapshot = session.Checklist!.Snapshot();
        // Each refusal below tests one mismatch on its own: a result that differs from the
        // checklist, a snapshot not in the form Snapshot produces, an unknown location and a wrong
        // booking state.
        Assert.StartsWith("The checklist result does not match", Refusal(() => Store.Post(session.Draft() with { Result = session.Result! with { Sloc = "0005" } }, snapshot)));
        Assert.Equal("Invalid inspection snapshot.", Refusal(() => Store.Post(session.Draft(), "R8:Y")));
        Assert.Equal("Sloc is not valid.", Refusal(() => Store.Post(session.Draft() with { Sloc = "XX01" }, snapshot)));
        Assert.Equal("The booking state does not match this inspection.", Refusal(() => Store.Post(session.Draft() with { WorkflowTag = "calibration_documents" }, snapshot)));
        // Posting the same draft twice returns the same id; only different content under the same
        // session is refused.
        var id = Post(session);
        Assert.Equal(id, Post(session));
        Assert.StartsWith("This inspection has already been posted with different content.", Refusal(() => Store.Post(session.Draft() with { Notes = "changed" }, snapshot)));
        var row = Store.History(Frt).Single();
        // The record keeps the snapshot exactly as given and gets location 0003 and an empty tag
        // from the checklist answers.
        Assert.Equal((id, "0003", "SN-1", "51234567", snapshot, ""), (row.Id, row.Sloc, row.SerialNumber, row.DeliveryNumber, row.Snapshot, row.Tag));

        var vendor = new InspectionSession("Demo Inspector") { Workspace = "Vendor returns", DeliveryNumber = "81234567", Material = "SERV.1.2", SerialNumber = "V-1", Plant = "NL10", VendorSnapshot = "NNYNNNNNNN;OK", BookingSloc = "0003" };
        // A vendor snapshot must have the full form and equal the session's own VendorSnapshot;
        // the id 1 shows vendor returns number their records apart from the FRT table, which
        // already holds one.
        Assert.Equal("Unrecognized vendor checklist snapshot.", Refusal(() => Store.Post(vendor.Draft(), "NNY")));
        Assert.Equal("Vendor checklist does not match this inspection.", Refusal(() => Store.Post(vendor.Draft(), "NNYNNNNNNN;NOK")));
        Assert.Equal(1, Store.Post(vendor.Draft(), vendor.VendorSnapshot));
    }

    [Fact]
    public void CompletedOrdersAreFoundFilteredAndSorted()
    {
        var first = Post(Inspection("B-1"));
        var second = Inspection("A-2"); second.Inspector = "Demo Inspector 2"; var secondId = Post(second);
        // The later post comes first in the default order, and sorting by SerialNumber puts A-2
        // ahead of B-1.
        Assert.Equal([secondId, first], Store.LookupIds(Frt, new()));
        Assert.Equal([secondId, first], Store.LookupIds(Frt, new(), "SerialNumber", false));
        // Inspector matching ignores case but not extra words, since "Demo Inspector 2" is left
        // out. The delivery filter ignores the leading zero, and a From of today keeps today's
        // records.
        Assert.Equal([first], Store.LookupIds(Frt, new(Inspector: "demo inspector", Delivery: "051234567", From: DateTime.Today)));
        Assert.Empty(Store.LookupIds(Frt, new(Delivery: "99999999999")));
        Assert.Empty(Store.LookupIds(Frt, new(To: DateTime.Today.AddDays(-1))));
        // Unknown ids such as 99 are skipped and the rest come back in the order asked.
        Assert.Equal(["B-1", "A-2"], Store.LookupRows(Frt, [first, 99, secondId]).Select(r => r.SerialNumber));
        Assert.Equal(["Demo Inspector", "Demo Inspector 2"], Store.LookupInspectors(Frt));
        Assert.Equal(2, InspectionAnalytics.Calculate(Store.DashboardHistory(DateTime.Today, DateTime.Today.AddDays(1)), DateTime.Today, DateTime.Today).Completed);
        Assert.Empty(Store.DashboardHistory(DateTime.Today.AddDays(1), DateTime.Today.AddDays(2)));
        Assert.Throws<ArgumentException>(() => Store.LookupIds(Frt, new(), "Colour"));
        Assert.Throws<ArgumentException>(() => Store.LookupIds("Other", new()));
        // A request for 201 ids is refused, so at most 200 can be looked up at once.
        Assert.Throws<ArgumentOutOfRangeException>(() => Store.LookupRows(Frt, Enumerable.Range(1, 201).ToArray()));
    }

    [Fact]
    public void ToolkitDraftsPostWithTheirTimeHistory()
    {
        // The clock starts three hours back, so after the two-hour advance it is still an hour
        // behind real time.
        var started = DateTimeOffset.Now.AddHours(-3);
        var clock = new FakeTimeProvider(started);
        var toolkit = ToolkitInspectionTests.Filled(clock);
        toolkit.Inspector = "Demo Inspector";
        toolkit.Revision = Store.SaveToolkitDraft(toolkit.Draft());
        Assert.Equal(toolkit.SessionId, Store.LoadToolkitDrafts().Single().SessionId);
        // Toolkit drafts are kept apart from FRT and vendor drafts: LoadDrafts does not list them
        // and ReloadDraft does not find them.
        Assert.Empty(Store.LoadDrafts());
        clock.Advance(TimeSpan.FromHours(2));
        var resumed = ToolkitInspection.Resume(Store.ReloadToolkitDraft(toolkit.SessionId)!, clock);
        Assert.Null(Store.ReloadDraft(toolkit.SessionId));
        resumed.Sloc = "XX";
        Assert.Equal("Sloc is not valid.", Refusal(() => Store.PostToolkit(resumed.Draft())));
        resumed.Sloc = "0003";
        var id = Store.PostToolkit(resumed.Draft());
        var row = Store.History("Toolkits").Single();
        Assert.Equal((id, "0x0;NEWT;5;5;USAB;no;yes", "NL05", "Draft_solved"), (row.Id, row.Snapshot, row.MaintenancePlant, row.Tag));
        Assert.Single(Store.LookupIds("Toolkits", new(From: DateTime.Today)));
        string Stamp(DateTimeOffset time) => time.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
        // The start column joins the first start and the resumed start with ";", each as local
        // dd/MM/yyyy HH:mm:ss text.
        using (var connection = Database.Open(true))
        using (var command = new OleDbCommand("SELECT [start] FROM [Toolkits]", connection))
            Assert.Equal(Stamp(started) + ";" + Stamp(started.AddHours(2)), command.ExecuteScalar());
        // Posting removes the toolkit draft, and posting the same draft again returns the same id
        // instead of adding a record.
        Assert.Empty(Store.LoadToolkitDrafts());
        Assert.Equal(id, Store.PostToolkit(resumed.Draft()));
    }

    [Fact]
    public void HeartbeatKeepsOneRowPerSession()
    {
        var now = DateTime.Now;
        Store.WriteHeartbeat(new("PC-1", "Demo Inspector", "demo", "PC", "Inspecting", Frt, "SERV.1", now, now.AddMinutes(-5), false));
        // The second write for PC-1 replaces its first row, so two rows remain, in the order
        // checked below.
        Store.WriteHeartbeat(new("PC-1", "Demo Inspector", "demo", "PC", "Idle", Frt, "", now, now, false));
        Store.WriteHeartbeat(new("PC-2", "Demo Inspector 2", "demo2", "PC", "Closed", Frt, "", now, now.AddMinutes(-1), true));
        var activity = Store.ReadActivity();
        Assert.Equal(["Idle", "Closed"], activity.Select(a => a.Activity));
        // PC-2, written with the last flag set, reads as Offline though seen a minute ago, while
        // PC-1 reads Online.
        Assert.Equal(("Online", "Offline", now), (activity[0].LiveState(now), activity[1].LiveState(now), activity[0].LastSeenDate));
    }

    [Fact]
    public void NotificationsAndTemplatesComeFromTheBackend()
    {
        var draft = Inspection().Draft() with { Sloc = "CR01" };
        // With no special delivery or default location rows, posting to CR01 raises no
        // notification; each of the two rows added next adds one.
        Assert.Empty(Store.PostNotifications(draft));
        Execute("INSERT INTO [Special delivery numbers] ([delivery_number],[to_sloc_NL10]) VALUES (?,?)", 51234567.0, "TFLJ");
        Execute("INSERT INTO [Default_Slocs] ([twelvenc],[plant],[sloc]) VALUES ('SERV.123.45678','NL10','CR01')");
        Assert.Equal(2, Store.PostNotifications(draft).Count);
        Execute("INSERT INTO [Emails] ([emailtype],[to],[subject],[body],[replacements]) VALUES (2,'desk@x','Delivery #D#',NULL,';#D#:delivery number;')");
        // #D# in the subject is replaced by the delivery number, and the NULL body comes back as
        // an empty string.
        Assert.Equal(new InspectionMailTemplate("desk@x", "", "Delivery 51234567", "", ";#D#:delivery number;"), Store.EmailTemplates(2).Single().Fill(draft));
        Assert.Empty(Store.EmailTemplates(1));
    }

    [Fact]
    public void DeliveryLookupsReadTheirTables()
    {
        Execute("INSERT INTO [Special delivery numbers] ([delivery_number],[to_sloc_NL05]) VALUES (?,?)", 51234567.0, "SP05");
        Execute("INSERT INTO [Default_Slocs] ([twelvenc],[plant],[sloc]) VALUES ('SERV.477.69004','NL10','0005')");
        // Material and plant match without regard to case; a plant with no row or an empty
        // material gives null.
        Assert.Equal(("0005", null, null), (Store.DefaultSloc("serv.477.69004", "nl10"), Store.DefaultSloc("SERV.477.69004", "NL05"), Store.DefaultSloc("", "NL10")));
        // The location is read from the plant's own to_sloc column: NL10's column is empty for
        // this row and DE01 has none, so both give null.
        Assert.Equal(("SP05", null, null), (Store.SpecialSloc("51234567", "nl05"), Store.SpecialSloc("51234567", "NL10"), Store.SpecialSloc("51234567", "DE01")));
        // Leading zeros are ignored and a non-numeric delivery number is simply not special.
        Assert.Equal((true, false, false), (Store.IsSpecialDelivery("051234567"), Store.IsSpecialDelivery("51234568"), Store.IsSpecialDelivery("x")));
        Post(Inspection());
        var other = Inspection("SN-2"); other.Inspector = "Demo Inspector 2"; Post(other);
        // The inspector passed in is left out, matched without regard to case, so only the other
        // inspector on that delivery is listed.
        Assert.Equal(["Demo Inspector 2"], Store.DeliveryInspectors("51234567", "DEMO INSPECTOR"));
        Assert.Empty(Store.DeliveryInspectors("Toolkits", "51234567", "x"));
        Assert.Throws<ArgumentException>(() => Store.DeliveryInspectors("Other", "51234567", "x"));
    }
}
