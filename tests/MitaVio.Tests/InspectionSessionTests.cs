/*
 * Uses a FakeTimeProvider so elapsed times are exact. Tests walk InspectionWorkspace and
 * InspectionSession from menu to checklist, booking SLOC, draft restore, close and post. They also
 * cover default routes and how they clear, and the error lists InspectionValidation gives before
 * the checklist, before posting and before putaway. Other test classes use Fill.
 */
using Microsoft.Extensions.Time.Testing;

namespace MitaVio.Tests;

public class InspectionSessionTests
{
    /// <summary>
    /// Each test class instance gets its own clock starting at 10:00 UTC, which tests move forward
    /// with Advance.
    /// </summary>
    readonly FakeTimeProvider clock = new(new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero));

    /// <summary>
    /// Sets delivery, material, serial and plant, the fields BeforeChecklist checks for presence.
    /// </summary>
    internal static InspectionSession Fill(InspectionSession session, string material = "SERV.123.45678")
    {
        session.DeliveryNumber = "51234567"; session.Material = material; session.SerialNumber = "SN-1"; session.Plant = "NL10";
        return session;
    }

    [Fact]
    public void ManualFrtInspectionRunsFromOpenToPosted()
    {
        var workspace = new InspectionWorkspace(ReferenceCatalog.Demo, clock);
        Assert.Equal(WorkspacePage.Menu, workspace.Page);
        var session = Fill(workspace.OpenManualFrt());
        Assert.Equal((WorkspacePage.ManualFrt, "Demo Inspector"), (workspace.Page, session.Inspector));
        Assert.Empty(InspectionValidation.BeforeChecklist(session, ReferenceCatalog.Demo));
        var checklist = FrtChecklistTests.Answer(session.OpenChecklist(), "pkg_ok", [.. FrtChecklistTests.InScope, ("trp", true), ("trp_match", true)]);
        // The checklist result sets Sloc to 0003, and BookingSloc then overrides it. The restored
        // draft below shows 0005.
        session.CompleteChecklist(checklist.Finish());
        Assert.Equal("0003", session.Sloc);
        session.BookingSloc = "0005";
        Assert.Empty(InspectionValidation.BeforePost(session, ReferenceCatalog.Demo));
        clock.Advance(TimeSpan.FromMinutes(5));
        // Five minutes of fake time are shown as hh:mm:ss.
        Assert.Equal("00:05:00", session.ElapsedText);

        var draft = session.Draft();
        var restored = InspectionSession.Restore(draft, clock);
        Assert.Equal((session.StartTime, "0005", checklist.Snapshot(), session.Result), (restored.StartTime, restored.Sloc, restored.Checklist!.Snapshot(), restored.Result));
        clock.Advance(TimeSpan.FromMinutes(30));
        workspace.Restore(draft);
        // Restoring the draft after 30 more minutes keeps only the 5 minutes recorded in it as
        // PreviousMinutes. Elapsed starts again from zero, so time outside the session is not
        // counted.
        Assert.Equal((5, TimeSpan.Zero), (workspace.Session!.PreviousMinutes, workspace.Session.Elapsed));
        // CloseInspection keeps the session when the confirmation callback returns false.
        Assert.False(workspace.CloseInspection(() => false));
        Assert.True(workspace.CloseInspection(() => true));
        Assert.Null(workspace.Session);
        // Posted clears the session and returns to the menu.
        workspace.OpenManualFrt(); workspace.Posted();
        Assert.Equal((WorkspacePage.Menu, null), (workspace.Page, workspace.Session));
    }

    [Fact]
    public void DefaultRouteReplacesTheChecklistUntilTheToolChanges()
    {
        var session = Fill(new InspectionSession("Demo Inspector", clock));
        session.OpenChecklist();
        session.ApplyDefaultRoute("CR01");
        // A default route replaces the checklist, sets the route SLOC as Sloc and fills Notes with
        // POSO.
        Assert.Equal((true, null, "CR01", "POSO"), (session.HasDefaultRoute, session.Checklist, session.Sloc, session.Notes));
        Assert.Empty(InspectionValidation.BeforePost(session, ReferenceCatalog.Demo with { Slocs = ["CR01"] }));
        Assert.Equal("CR01", session.Draft().DefaultSloc);
        // Changing the serial keeps the route. Changing the material clears both the route and
        // Sloc.
        session.SerialNumber = "SN-2";
        Assert.Equal((true, "CR01"), (session.HasDefaultRoute, session.Sloc));
        session.Material = "SERV.123.45679";
        Assert.Equal((false, ""), (session.HasDefaultRoute, session.Sloc));

        session.ApplyDefaultRoute("0005");
        Assert.Contains("Complete the reticle MN and date questions before posting.", InspectionValidation.BeforePost(session, ReferenceCatalog.Demo));
        // Route 0005 still needs the reticle answers. A certification date marked Due then routes
        // to TCER while the default route stays in place.
        session.SetManualReticle(new(false, Certification: ReticleDateState.Due), "0005");
        Assert.Equal(("TCER", true), (session.Sloc, session.HasDefaultRoute));
        session.Sap = SapComplianceTests.Sap(null);
        // Once SAP data is attached, SetManualReticle is refused.
        Assert.Throws<InvalidOperationException>(() => session.SetManualReticle(new(true)));
    }

    [Fact]
    public void ValidationListsEveryMistake()
    {
        var session = new InspectionSession("Nobody", clock) { DeliveryNumber = "41234567", Material = "4022.502.80001", Plant = "XX01" };
        // Every failing rule is reported in one list, in the order shown.
        Assert.Equal(["Select a valid Plant.", "It is a toolkit! Use the Toolkits workspace.", "Serial Number is still empty!", "Delivery Number must start with 5 or 8."],
            InspectionValidation.BeforeChecklist(session, ReferenceCatalog.Demo));
        // An 11-digit delivery number and 256-character notes trigger the numeric and
        // 255-character limits.
        Fill(session); session.DeliveryNumber = "59999999999"; session.Notes = new string('x', 256);
        Assert.Equal(["Select a valid Inspector.", "Delivery Number must be numeric to save it in the backend.", "Complete the checklist for this inspection before posting.", "Sloc is still empty!", "Notes must not exceed 255 characters."],
            InspectionValidation.BeforePost(session, ReferenceCatalog.Demo));
        session.Sap = SapComplianceTests.Sap(null) with { Material = "SERV.999.99999", SourceBooking = new("NL10", "0003", "311", DateTime.Today) };
        // The differing SAP material and the source booking each add a message asking to scan the
        // tool again.
        Assert.Equal(2, InspectionValidation.BeforeChecklist(session, ReferenceCatalog.Demo).Count(e => e.Contains("can the tool again")));

        var draft = Fill(new InspectionSession("Demo Inspector", clock)).Draft() with { Workspace = "Vendor returns", DeliveryNumber = "712", Material = "SERV.12.45678", Sloc = "0003" };
        // In "SERV.12.45678" the middle group has two digits, so it is not accepted as a 12NC.
        Assert.Equal(["Delivery Number must start with 5 or 8.", "Not a correct 12NC."], InspectionValidation.BeforePutaway(draft, ReferenceCatalog.Demo));
        // A lowercase prefix and a four-digit middle group are accepted.
        Assert.True(InspectionValidation.ValidMaterial("serv.0502.12345"));
    }
}
