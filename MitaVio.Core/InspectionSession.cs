/*
 * Holds the mutable state of one return inspection, checks it at each stage and tracks which page
 * shows it. InspectionSession raises PropertyChanged for the derived values it affects. Editing
 * delivery, material, serial or plant through Set discards the checklist, result, manual reticle
 * answers, MnJson, VendorSnapshot and WorkflowTag, and re-resolves the default route when material
 * or plant change. Draft snapshots the session, and Restore or Resume rebuild it from a snapshot
 * without those clearing side effects. InspectionValidation gates the checklist, posting and
 * putaway, and InspectionWorkspace holds at most one session at a time.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MitaVio.Core;
public sealed class InspectionSession(string initialInspector, TimeProvider? clock = null) : INotifyPropertyChanged
{
    readonly TimeProvider clock = clock ?? TimeProvider.System;
    public Guid SessionId { get; private set; } = Guid.NewGuid();
    public string Workspace { get; set; } = "Field service returns";
    public bool CanInspectVendor { get; private set; } = true;
    public string MnJson { get; set; } = "";
    public string VendorSnapshot { get; set; } = "";
    public string WorkflowTag { get; set; } = "";
    public int DraftRevision { get; set; }
    public int PreviousMinutes { get; private set; }
    /// <summary>
    /// One-way: no member here sets CanInspectVendor back to true.
    /// </summary>
    public void BlockVendorDelivery() { CanInspectVendor = false; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanInspectVendor))); }
    public FrtChecklist? Checklist { get; private set; }
    public ChecklistResult? Result { get; private set; }
    public SapFrtData? Sap { get; set; }
    /// <summary>
    /// True when SAP data is loaded but the entered material (trimmed, case-insensitive) or the
    /// normalized serial no longer matches it. Set keeps Sap's delivery and plant in step with
    /// edits but never its material or serial, so editing either of those raises this.
    /// </summary>
    public bool RequiresSapRetrieval => Sap is { } expected && (!Material.Trim().Equals(expected.Material.Trim(), StringComparison.OrdinalIgnoreCase) || SapRules.NormalizeSerial(SerialNumber) != SapRules.NormalizeSerial(expected.Serial));
    string? bookingSloc;
    public string BookingSloc
    {
        get => Sloc;
        // In Vendor returns the sloc lives in the checklist result: an existing result is copied
        // with the new Sloc, otherwise a blank result is created, and CompleteChecklist then
        // clears the override. Elsewhere the value is stored as an override that takes precedence
        // over the result's sloc; null becomes an empty override, which still hides the result's
        // sloc.
        set { if (Workspace == "Vendor returns") CompleteChecklist(Result is { } result ? result with { Sloc = value! } : new("", "", "", "", value!, "", "", false, false, false)); else { bookingSloc = value ?? ""; PropertyChanged?.Invoke(this, new(nameof(Sloc))); PropertyChanged?.Invoke(this, new(nameof(HasUnsavedInput))); } PropertyChanged?.Invoke(this, new(nameof(BookingSloc))); }
    }
    /// <summary>
    /// Reads the same clock as the field above, falling back to the system clock when none is
    /// given.
    /// </summary>
    public DateTimeOffset StartTime { get; private set; } = (clock ?? TimeProvider.System).GetLocalNow();
    public string StartText => StartTime.ToString("dd/MM/yyyy HH:mm:ss");
    /// <summary>
    /// Can be negative if the clock moves backwards; FormatElapsed clamps that to zero.
    /// </summary>
    public TimeSpan Elapsed => clock.GetLocalNow() - StartTime;
    public string ElapsedText => FormatElapsed(Elapsed);
    /// <summary>
    /// Starts timing afresh and leaves PreviousMinutes untouched; in Vendor returns the vendor
    /// snapshot is dropped as well.
    /// </summary>
    public void RestartCurrentTiming() { StartTime = clock.GetLocalNow(); if (Workspace == "Vendor returns") VendorSnapshot = ""; foreach (var name in new[] { nameof(StartTime), nameof(StartText), nameof(Elapsed), nameof(ElapsedText) }) PropertyChanged?.Invoke(this, new(name)); }

    string inspector = initialInspector;
    public string Inspector { get => inspector; set => Set(ref inspector, value); }
    string deliveryNumber = "";
    public string DeliveryNumber { get => deliveryNumber; set => Set(ref deliveryNumber, value); }
    string material = "";
    public string Material { get => material; set => Set(ref material, value); }
    string serialNumber = "";
    public string SerialNumber { get => serialNumber; set => Set(ref serialNumber, value); }
    string plant = "";
    public string Plant { get => plant; set => Set(ref plant, value); }
    /// <summary>
    /// A booking override, even an empty one, wins over the checklist result's sloc; with neither,
    /// the sloc is empty.
    /// </summary>
    public string Sloc => bookingSloc ?? Result?.Sloc ?? "";
    public ManualReticleAnswers? ManualReticle { get; private set; }
    /// <summary>
    /// Rejected once SAP data is present. With a catalog sloc, the answers feed a new default-route
    /// resolution, which is why ManualReticle is assigned first. Without one, they go straight into
    /// any open checklist and the old result is dropped.
    /// </summary>
    public void SetManualReticle(ManualReticleAnswers answers, string? catalogSloc = null)
    {
        if (Sap is not null) throw new InvalidOperationException("Manual reticle answers cannot replace SAP results.");
        ManualReticle = answers;
        if (catalogSloc is not null) ApplyDefaultRoute(catalogSloc);
        else { Checklist?.SetManualReticle(answers); InvalidateResult(); }
    }
    public FrtDefaultRoute? DefaultRoute { get; private set; }
    /// <summary>
    /// Only Field service returns uses default routes. The route counts only while material, plant
    /// and the current sloc all still match it, so setting BookingSloc to another sloc switches the
    /// route off and makes the checklist available again.
    /// </summary>
    public bool HasDefaultRoute => Workspace == "Field service returns" && DefaultRoute is { } route && route.Material == Material && route.Plant == Plant && route.Sloc == Sloc;
    public bool CanOpenFrtChecklist => !HasDefaultRoute;
    public bool CanEditFrtDestination => Plant.Length > 0 && !HasDefaultRoute;
    public void ApplyDefaultRoute(string? destination)
    {
        // Returns early without notifications when the resolved route equals the current one. A
        // new route, or none, discards the checklist and result, books the route's sloc as the
        // override and replaces Notes with the route's notes.
        var next = FrtDefaultRoute.Resolve(Material, Plant, destination, Sap, ManualReticle);
        if (DefaultRoute == next) return;
        DefaultRoute = next; Checklist = null; Result = null; bookingSloc = next?.Sloc; Notes = next?.Notes ?? "";
        foreach (var name in new[] { nameof(DefaultRoute), nameof(HasDefaultRoute), nameof(CanOpenFrtChecklist), nameof(CanEditFrtDestination), nameof(Result), nameof(HasResult), nameof(Sloc), nameof(BookingSloc) }) PropertyChanged?.Invoke(this, new(name));
    }
    string notes = "";
    public string Notes { get => notes; set => Set(ref notes, value); }
    public bool HasResult => Result is not null;
    /// <summary>
    /// Created once and then reused: specialSloc only matters on the first call, and the Sap value
    /// present at that moment is passed to the checklist.
    /// </summary>
    public FrtChecklist OpenChecklist(string? specialSloc = null) => Checklist ??= new(Plant, Material, specialSloc, Sap);
    public void CompleteChecklist(ChecklistResult result)
    {
        // Clearing the override makes Sloc follow the new result.
        Result = result; bookingSloc = null;
        foreach (var name in new[] { nameof(Result), nameof(Sloc), nameof(BookingSloc), nameof(HasResult), nameof(HasUnsavedInput) }) PropertyChanged?.Invoke(this, new(name));
    }
    public void InvalidateResult()
    {
        // Also clears the booking override, so a caller that keeps a default route must book its
        // sloc again, as Set does.
        Result = null; bookingSloc = null;
        foreach (var name in new[] { nameof(Result), nameof(Sloc), nameof(BookingSloc), nameof(HasResult) }) PropertyChanged?.Invoke(this, new(name));
    }
    /// <summary>
    /// Answers are copied in order for later replay. The default sloc is stored only while the
    /// route applies, and CapturedAt is stamped now so Resume can count the minutes spent.
    /// </summary>
    public InspectionDraft Draft() => new(SessionId, Workspace, Inspector, StartTime, DeliveryNumber, Material, SerialNumber, Plant, Sloc, Notes,
        Checklist?.AnswerHistory.ToArray() ?? [], Result, DraftRevision, MnJson, Checklist?.SpecialSloc, VendorSnapshot, Sap, PreviousMinutes, clock.GetLocalNow(), WorkflowTag, "Draft", HasDefaultRoute ? DefaultRoute!.Sloc : null, ManualReticle);
    public static InspectionSession Resume(InspectionDraft draft, TimeProvider? clock = null)
    {
        var session = Restore(draft, clock);
        // Minutes up to the capture are folded into PreviousMinutes and the clock restarts, so
        // time while the draft sat unused is not counted. A draft without CapturedAt contributes
        // only its earlier minutes.
        session.PreviousMinutes = InspectionTiming.Minutes(draft.Started, draft.CapturedAt ?? draft.Started, draft.PreviousMinutes);
        session.StartTime = session.clock.GetLocalNow();
        return session;
    }
    public static InspectionSession Restore(InspectionDraft draft, TimeProvider? clock = null)
    {
        // Backing fields are written directly, so Set's clearing of checklist, result and route
        // does not run. StartTime and PreviousMinutes keep the draft's values, which Resume then
        // adjusts.
        var session = new InspectionSession(draft.Inspector, clock) { SessionId = draft.SessionId, Workspace = draft.Workspace,
            StartTime = draft.Started, deliveryNumber = draft.DeliveryNumber, material = draft.Material,
            serialNumber = draft.SerialNumber, plant = draft.Plant, notes = draft.Notes, DraftRevision = draft.Revision,
            MnJson = draft.MnJson, VendorSnapshot = draft.VendorSnapshot, Sap = draft.Sap, PreviousMinutes = draft.PreviousMinutes,
            WorkflowTag = draft.WorkflowTag };
        // The checklist is rebuilt only when answers exist, and answers are replayed in their
        // recorded order; with no answers the loop below does not run.
        if (draft.Answers.Count > 0) session.Checklist = new(draft.Plant, draft.Material, draft.SpecialSloc, draft.Sap);
        foreach (var answer in draft.Answers) session.Checklist!.Choose(answer.Key, answer.Answer);
        session.ManualReticle = draft.ManualReticle;
        // Manual answers go back into the checklist only without SAP data and when the reticle
        // answer is Y, matching what SetManualReticle applied.
        if (draft.ManualReticle is { } manual && session.Sap is null && session.Checklist?.Q("reticle").Answer == 'Y') session.Checklist!.SetManualReticle(manual);
        session.Result = draft.Result;
        // A field-service override is restored only when it differs from the result's sloc, since
        // otherwise Sloc already derives it from the result. A default-route draft has no result,
        // so its route sloc comes back here as the override, which keeps HasDefaultRoute true.
        if (draft.Workspace == "Field service returns" && draft.Sloc != (draft.Result?.Sloc ?? "")) session.bookingSloc = draft.Sloc;
        // The route is rebuilt from the stored sloc alone rather than resolved again.
        if (draft.DefaultSloc is not null) session.DefaultRoute = FrtDefaultRoute.FromCatalog(session.Material, session.Plant, draft.DefaultSloc);
        return session;
    }
    public bool CanSaveDraft => DeliveryNumber.Length > 0 || Material.Length > 0 || SerialNumber.Length > 0;
    public bool HasUnsavedInput => new[] { DeliveryNumber, Material, SerialNumber, Plant, Notes, Sloc }.Any(s => s.Length > 0);
/// <summary>
/// Hours are not wrapped at a day, so 25 h 3 min 7 s gives 25:03:07; negative spans show as
/// 00:00:00.
/// </summary>
public static string FormatElapsed(TimeSpan elapsed) { elapsed = elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed; return $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}"; }
    /// <summary>
    /// Only ElapsedText is announced; its value is recomputed from the clock whenever it is read.
    /// </summary>
    public void Tick() => PropertyChanged?.Invoke(this, new(nameof(ElapsedText)));
    public event PropertyChangedEventHandler? PropertyChanged;
    void Set(ref string field, string value, [CallerMemberName] string? name = null)
    {
        // Null is stored as empty, and an unchanged value raises no events.
        value ??= "";
        if (field == value) return;
        field = value;
        // Identity edits invalidate everything derived from the previous tool.
        if (name is nameof(DeliveryNumber) or nameof(Material) or nameof(SerialNumber) or nameof(Plant))
        {
            ManualReticle = null;
            // A delivery or serial change keeps the default route, because the route depends only
            // on material and plant.
            if (name is nameof(Material) or nameof(Plant)) ApplyDefaultRoute(null);
            Checklist = null;
            InvalidateResult();
            // InvalidateResult cleared the override, so a surviving default route gets its sloc
            // booked again.
            if (DefaultRoute is { } existing)
            {
                bookingSloc = existing.Sloc;
                foreach (var changed in new[] { nameof(Sloc), nameof(BookingSloc), nameof(HasDefaultRoute), nameof(CanEditFrtDestination), nameof(CanOpenFrtChecklist) }) PropertyChanged?.Invoke(this, new(changed));
            }
            MnJson = "";
            VendorSnapshot = "";
            WorkflowTag = "";
            if (Sap is { } data)
            {
                // SAP delivery and plant follow the edits, but material and serial do not; that
                // mismatch is what RequiresSapRetrieval detects.
                if (name == nameof(DeliveryNumber)) Sap = data with { Delivery = value };
                if (name == nameof(Plant)) Sap = data with { Plant = value };
            }
            PropertyChanged?.Invoke(this, new(nameof(RequiresSapRetrieval)));
            // In Field service returns, a plant change always clears Notes, while a material
            // change clears them only when the new value is non-empty and a plant is already set.
            if (Workspace == "Field service returns" && (name == nameof(Plant) || (name == nameof(Material) && value.Length > 0 && plant.Length > 0))) Notes = "";
        }
        PropertyChanged?.Invoke(this, new(name));
        if (name == nameof(Plant))
            PropertyChanged?.Invoke(this, new(nameof(CanEditFrtDestination)));
        PropertyChanged?.Invoke(this, new(nameof(HasUnsavedInput)));
    }
}
public static class InspectionTiming
{
    /// <summary>
    /// Counts minute boundaries crossed between the local times rather than full minutes elapsed:
    /// 10:59:50 to 11:00:10 gives 1, and 10:00:05 to 10:00:55 gives 0. Negative spans and a
    /// negative previous count add nothing, and a total beyond int range throws OverflowException.
    /// </summary>
    public static int Minutes(DateTimeOffset started, DateTimeOffset ended, int previous = 0) => checked(Math.Max(0, previous) + (int)Math.Max(0, ended.LocalDateTime.Ticks / TimeSpan.TicksPerMinute - started.LocalDateTime.Ticks / TimeSpan.TicksPerMinute));
}
public static class InspectionValidation
{
    /// <summary>
    /// Checks a stored draft against the workspace's catalog. Here the delivery-prefix rule applies
    /// only to Vendor returns, and the toolkit check runs only on a well-formed material.
    /// </summary>
    public static IReadOnlyList<string> BeforePutaway(InspectionDraft inspection, ReferenceCatalog catalog)
    {
        catalog = catalog.ForWorkspace(inspection.Workspace);
        var errors = new List<string>();
        if (inspection.Workspace == "Vendor returns" && (inspection.DeliveryNumber.Length == 0 || inspection.DeliveryNumber[0] != '5' && inspection.DeliveryNumber[0] != '8')) errors.Add("Delivery Number must start with 5 or 8.");
        if (string.IsNullOrWhiteSpace(inspection.SerialNumber)) errors.Add("Serial Number is still empty!");
        if (!ValidMaterial(inspection.Material)) errors.Add("Not a correct 12NC.");
        else if (inspection.Material.StartsWith("4022.502.8", StringComparison.OrdinalIgnoreCase)) errors.Add("It is a toolkit! Use the Toolkits workspace.");
        if (!catalog.Plants.Contains(inspection.Plant, StringComparer.OrdinalIgnoreCase)) errors.Add("Select a valid Plant.");
        if (!catalog.Slocs.Contains(inspection.Sloc, StringComparer.OrdinalIgnoreCase)) errors.Add("Sloc is not valid.");
        return errors;
    }
    /// <summary>
    /// Strips leading zeros only, so "000" becomes empty.
    /// </summary>
    public static string NormalizeEnteredSerial(string value) { 
        return value.TrimStart('0');}
    /// <summary>
    /// A token passes on exact length whatever its characters, or when it parses in the current
    /// culture to a number strictly between the bounds. With length 3 and bounds 99 and 1000,
    /// "0123" passes as 123 and "12" fails.
    /// </summary>
    public static bool ValidMaterialToken(string value, int length, double lower, double upper) =>
        value.Length == length || (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var number) && number > lower && number < upper);
    public static bool ValidMaterial(string material)
    {
        // Needs exactly three dot-separated parts: SERV in any case or 4022, then 3 characters or
        // a number above 99 and below 1000, then 5 characters or a number above 9999 and below
        // 100000. For example, 4022.502.80011 passes and is then flagged as a toolkit by the
        // callers.
        var parts = material.Split('.');
        return parts.Length == 3 && (parts[0].Equals("SERV", StringComparison.OrdinalIgnoreCase) || parts[0] == "4022") && ValidMaterialToken(parts[1], 3, 99, 1000) && ValidMaterialToken(parts[2], 5, 9999, 100000);
    }
    /// <summary>
    /// Collects all failing checks rather than stopping at the first, so an empty list means the
    /// checklist may open; here the delivery prefix is required in every workspace.
    /// </summary>
    public static IReadOnlyList<string> BeforeChecklist(InspectionSession session, ReferenceCatalog catalog)
    {
        var errors = new List<string>();
        if (session.Sap is { } sap && FrtSourceBookingRules.Error(sap.SourceBooking) is { } sourceError) errors.Add(sourceError);
        if (session.RequiresSapRetrieval) errors.Add("The tool identity has changed. Scan the tool again to retrieve its SAP information.");
        if (!catalog.Plants.Contains(session.Plant, StringComparer.OrdinalIgnoreCase)) errors.Add("Select a valid Plant.");
        if (!ValidMaterial(session.Material)) errors.Add("Not a correct 12NC.");
        else if (session.Material.StartsWith("4022.502.8", StringComparison.OrdinalIgnoreCase)) errors.Add("It is a toolkit! Use the Toolkits workspace.");
        if (string.IsNullOrWhiteSpace(session.SerialNumber)) errors.Add("Serial Number is still empty!");
        if (session.DeliveryNumber.Length == 0 || (session.DeliveryNumber[0] != '5' && session.DeliveryNumber[0] != '8')) errors.Add("Delivery Number must start with 5 or 8.");
        if (session.SerialNumber.Length > 255) errors.Add("Serial Number must not exceed 255 characters.");
        return errors;
    }
    public static IReadOnlyList<string> BeforePost(InspectionSession session, ReferenceCatalog catalog)
    {
        var errors = BeforeChecklist(session, catalog).ToList();
        if (!catalog.Inspectors.Contains(session.Inspector, StringComparer.OrdinalIgnoreCase)) errors.Add("Select a valid Inspector.");
        // int.TryParse also fails for delivery numbers beyond int range, such as ten-digit ones
        // starting with 5 or 8.
        if (!int.TryParse(session.DeliveryNumber, out _)) errors.Add("Delivery Number must be numeric to save it in the backend.");
        // A default route replaces the checklist; otherwise both an open checklist and its result
        // are required.
        if (!session.HasDefaultRoute && (session.Result is null || session.Checklist is null)) errors.Add("Complete the checklist for this inspection before posting.");
        // Without SAP data, a route that asks for a valid MN needs the manual reticle answers
        // first.
        if (session.Sap is null && session.HasDefaultRoute && session.DefaultRoute!.AskValidMn && session.ManualReticle is null)
            errors.Add("Complete the reticle MN and date questions before posting.");
        if (session.Sloc.Length == 0) errors.Add("Sloc is still empty!");
        else if (!catalog.Slocs.Contains(session.Sloc, StringComparer.OrdinalIgnoreCase)) errors.Add("Sloc is not valid.");
        if (session.Notes.Length > 255) errors.Add("Notes must not exceed 255 characters.");
        return errors;
    }
}
public enum WorkspacePage { Menu, ManualFrt }
public sealed class InspectionWorkspace(ReferenceCatalog catalog, TimeProvider? clock = null)
{
    /// <summary>
    /// Starts as Menu, the enum's first member.
    /// </summary>
    public WorkspacePage Page { get; private set; }
    public InspectionSession? Session { get; private set; }
    public InspectionSession OpenManualFrt()
    {
        // Reuses an open session. A new one takes the catalog's default inspector when it is
        // non-empty, else the first listed inspector, else an empty name.
        Session ??= new(catalog.DefaultInspector is { Length: > 0 } inspector ? inspector : catalog.Inspectors.FirstOrDefault() ?? "", clock);
        Page = WorkspacePage.ManualFrt;
        return Session;
    }
    public void OpenMenu() => Page = WorkspacePage.Menu;
    public void Restore(InspectionDraft draft, bool recovery = false)
    {
        // Recovery keeps the draft's original start time and minutes, while a normal resume folds
        // them together and restarts timing.
        Session = recovery ? InspectionSession.Restore(draft, clock) : InspectionSession.Resume(draft, clock);
        Page = WorkspacePage.ManualFrt;
    }
    public void Posted()
    {
        // Posting discards the session without asking, unlike CloseInspection.
        Session = null;
        Page = WorkspacePage.Menu;
    }
    public bool CloseInspection(Func<bool> confirmDiscard)
    {
        // Confirmation is asked only when there is unsaved input; a refusal leaves the session and
        // page unchanged.
        if (Session?.HasUnsavedInput == true && !confirmDiscard()) return false;
        Session = null;
        Page = WorkspacePage.Menu;
        return true;
    }
}
