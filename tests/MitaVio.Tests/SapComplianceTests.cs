/*
 * These tests pin the SAP-side rules. They cover how an FRT default route picks its sloc and
 * notification text, the priority order of reticle routing, strict parsing of SAP fields, status
 * colouring, and picking the source booking from lifecycle rows. Sap builds an SapFrtData with
 * fixed identity, delivery, material and plant, so each test varies only the notification and the
 * status pairs.
 */
namespace MitaVio.Tests;

public class SapComplianceTests
{
    /// <summary>
    /// The status pairs become a dictionary keyed by status name, and ToDictionary throws if a name
    /// repeats.
    /// </summary>
    internal static SapFrtData Sap(SapNotification? notification, params (string, string)[] statuses) =>
        new(new("1", "P01", "100", "me"), "", "51234567", "SERV.123.45678", "SN-1", "NL10", "", "", statuses.ToDictionary(s => s.Item1, s => s.Item2), [], "", notification);

    [Fact]
    public void DefaultRouteAsksForTheReticleDecisionOnlyWhereNeeded()
    {
        // An empty catalog sloc yields no route at all.
        Assert.Null(FrtDefaultRoute.FromCatalog("SERV.123.45678", "NL10", ""));
        // Catalog sloc CR01 is kept whether or not SAP data is given, with empty notification
        // text; the unrelated material "A" gets the note POSO.
        Assert.Equal(("CR01", "", "POSO"), (FrtDefaultRoute.Resolve("SERV.123.45678", "NL10", "CR01", Sap(null))!.Sloc, FrtDefaultRoute.Resolve("SERV.123.45678", "NL10", "CR01", null)!.MnText, FrtDefaultRoute.FromCatalog("A", "NL10", "CR01")!.Notes));
        Assert.Equal("TRPC", FrtDefaultRoute.Resolve("SERV.123.45678", "NL10", "TRPC", null)!.Sloc);
        // TRPC is kept when no SAP data is given, but a notification plus a false manual answer
        // sends the tool to 0005.
        Assert.Equal("0005", FrtDefaultRoute.Resolve("SERV.123.45678", "NL10", "TRPC", Sap(new("1", DateTime.Today, "")), new(false))!.Sloc);
        // A Due NEN answer overrides the 0005 catalog sloc with TCER.
        Assert.Equal("TCER", FrtDefaultRoute.Resolve("SERV.123.45678", "NL10", "0005", null, new(false, Nen: ReticleDateState.Due))!.Sloc);
        Assert.Equal(FrtDefaultRoute.ReticleText, FrtDefaultRoute.Resolve("SERV.123.45678", "NL10", "0005", null, new(true))!.MnText);
        // The lower-case material still matches this material, so the comparison ignores case; it
        // keeps 0005, gets SafetyText and does not ask for a valid notification.
        var safety = FrtDefaultRoute.Resolve("serv.477.69004", "NL10", "0005", null, new(false))!;
        Assert.Equal(("0005", false, FrtDefaultRoute.SafetyText), (safety.Sloc, safety.AskValidMn, safety.MnText));
    }

    [Fact]
    public void ReticleRoutingFollowsItsPriorities()
    {
        // An open notification outranks an expired certification and sends the tool to 0005.
        Assert.Equal("0005", SapReticleRouting.Decide(Sap(new("1", DateTime.Today, ""), ("Certification", "Expired | Expires: 1.1.2020"))).Sloc);
        // A certification due soon outranks an expired calibration.
        Assert.Equal("TCER", SapReticleRouting.Decide(Sap(null, ("Certification", "Due soon | x"), ("Calibration", "Expired | x"))).Sloc);
        // An expired calibration alone goes to TCAL with status CLBR.
        Assert.Equal(("TCAL", "CLBR"), (SapReticleRouting.Decide(Sap(null, ("Calibration", "Expired | x"))).Sloc, SapReticleRouting.Decide(Sap(null, ("Calibration", "Expired | x"))).Status));
        Assert.Equal("TCER", new ManualReticleAnswers(false, Control: ReticleDateState.Due).Decide().Sloc);
        // An unavailable calibration next to a valid NEN3140, or all-valid manual answers, ends at
        // 0003.
        Assert.Equal("0003", SapReticleRouting.Decide(Sap(null, ("Calibration", "Unavailable | Expires: N/A"), ("NEN3140", "Valid | x"))).Sloc);
        Assert.Equal("0003", new ManualReticleAnswers(false, ReticleDateState.Valid).Decide().Sloc);
    }

    [Fact]
    public void SapFieldRulesReadTheFieldsStrictly()
    {
        // Serials are trimmed, stripped of leading zeros down to a single "0", and upper-cased.
        Assert.Equal(["123", "0", "0A1"], new[] { " 000123 ", "000", "0a1" }.Select(SapRules.NormalizeSerial));
        Assert.Equal(new DateTime(2024, 2, 29), SapRules.LifecycleDate("2024-02-29"));
        Assert.Equal(new DateTime(2024, 2, 29), SapRules.LifecycleDate("29/2/2024"));
        // Rejected inputs: 31 February, two parts only, a year before 1900, and non-numeric parts.
        foreach (var bad in new[] { "31.02.2024", "1.2", "1.1.1899", "a.b.c" }) Assert.Throws<InvalidOperationException>(() => SapRules.LifecycleDate(bad));
        var today = new DateTime(2026, 3, 1, 15, 0, 0);
        // With today as 1 March 2026, 28.02 is Expired, 31.3 is Due soon and 01.04 is Valid. Text
        // that does not parse becomes Unavailable, and every result echoes the text as given.
        Assert.Equal(["Expired | Expires: 28.02.2026", "Due soon | Expires: 31.3.2026", "Valid | Expires: 01.04.2026", "Unavailable | Expires: N/A", "Unavailable | Expires: soon"],
            new[] { "28.02.2026", "31.3.2026", "01.04.2026", "n/a", "soon" }.Select(t => SapRules.DateStatus(t, today)));
        // Leading zeros are stripped; any non-digit yields an empty string.
        Assert.Equal(("12345678", ""), (SapRules.DeliveryNumber(" 0012345678"), SapRules.DeliveryNumber("1234567A")));
        // NOCO matches only as a whole word, in any case; NOCOX does not count as closed.
        Assert.Equal((true, false), (SapRules.ClosedNotification("osno noco"), SapRules.ClosedNotification("NOCOX")));
        // Only a dash-joined TA prefix yields a packaging kind; "TA/CA" and plain text yield
        // empty.
        Assert.Equal(["TA", "", ""], new[] { "TA-White box", "TA/CA", "Plain" }.Select(SapRules.PackagingKind));
        Assert.True(SapRules.UnsupportedNotification("e", "Transaction QM02 not allowed for notification type Z1"));
        Assert.False(SapRules.EligibleNotification(today.AddYears(-1), today));
        var me = new SapIdentity("1", "P01", "100", "me");
        // A session held by another user id can be closed on SESSION_MANAGER, but not while it is
        // on VT11.
        Assert.True(SapRules.CanCloseForPrint(new(me with { Id = "2" }, "SESSION_MANAGER", "SAPLSMTR_NAVIGATION", false, false), me));
        Assert.False(SapRules.CanCloseForPrint(new(me with { Id = "2" }, "VT11", "SAPLSMTR_NAVIGATION", false, false), me));
    }

    [Fact]
    public void PresentationColoursStatusesByMeaning()
    {
        // "Tool is not in scope" is an error even though it contains "in scope"; empty text is
        // unknown.
        Assert.Equal(["error", "ok", "error", "unknown"], new[] { "Tool is not in scope", "in-scope", "out-of-scope", "" }.Select(SapPresentation.OperationalKind));
        Assert.Equal(["error", "warning", "ok", "error", "unknown", "error", "unknown"], new[] { "Invalid", "Due soon | x", "Not required", "Required", "Check failed", "Not available", "Unavailable | Expires: N/A" }.Select(v => SapPresentation.StatusKind(v)));
        // With the flag set, "no valid mn" reads as ok and "Valid - 123" as error.
        Assert.Equal(("ok", "error"), (SapPresentation.StatusKind("no valid mn", true), SapPresentation.StatusKind("Valid - 123", true)));
    }

    [Fact]
    public void SourceBookingIsTheLatestAcceptedMovement()
    {
        // Movement 999 is ignored. The 311 at 10:00:00 beats the 101 at 09:59:59 on the same day,
        // even though that row uses a dotted date and a compact time. Plant and sloc are trimmed
        // and upper-cased.
        var latest = FrtSourceBookingRules.Latest([new("311", " nl10 ", "d008", "2026-03-01", "10:00:00"), new("999", "NL05", "0003", "2026-03-02", "10:00:00"), new("101", "NL10", "0005", "01.03.2026", "095959")]);
        Assert.Equal(new FrtSourceBooking("NL10", "D008", "311", new DateTime(2026, 3, 1, 10, 0, 0)), latest);
        Assert.Null(FrtSourceBookingRules.Error(latest));
        // When the booking is at a sloc other than D008, the error names the current plant and
        // sloc.
        Assert.Contains("Current booking: NL10 / 0005.", FrtSourceBookingRules.Error(latest with { Sloc = "0005" }));
        Assert.Contains("could not be confirmed", FrtSourceBookingRules.Error(null));
        // No rows, an hour of 25, or a Y09 movement next to a valid row each make Latest throw,
        // whereas 999 above was simply skipped.
        foreach (var rows in new LifecycleBookingRow[][] { [], [new("311", "NL10", "D008", "2026-03-01", "25:00:00")], [new("311", "NL10", "D008", "2026-03-01", "10:00:00"), new("Y09", "NL10", "0005", "2026-03-01", "10:00:00")] })
            Assert.Contains("could not be confirmed", Assert.Throws<InvalidOperationException>(() => FrtSourceBookingRules.Latest(rows)).Message);
    }
}
