/*
 * Tracks the form fields of one toolkit inspection, raises change notifications, and gives it an
 * empty checklist whenever an identifying field changes. Draft copies the state into a
 * ToolkitDraft. Restore rebuilds an inspection from a draft as it was. Resume also adds the
 * elapsed time to PreviousMinutes and restarts the clock. Validate checks the fields against a
 * ReferenceCatalog and adds the Inspector and Sloc checks only when posting.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace MitaVio.Core;

public sealed class ToolkitInspection : INotifyPropertyChanged
{
    /// <summary>
    /// Supplies Started and the CapturedAt stamp in Draft; it falls back to the system clock when
    /// none is passed.
    /// </summary>
    private readonly TimeProvider clock;
    private string inspector = "Demo Inspector";
    private string delivery = "";
    private string material = "4022.502.8";
    private string serial = "";
    private string receiving = "";
    private string maintenance = "";
    private string sloc = "";
    private string notes = "";

    public Guid SessionId { get; private set; } = Guid.NewGuid();
    public ToolkitChecklist Checklist { get; set; } = new();
    public ToolkitInspection(TimeProvider? clock = null)
    {
        this.clock = clock ?? TimeProvider.System;
        Started = this.clock.GetLocalNow();
    }
    public DateTimeOffset Started { get; private set; }
    public int PreviousMinutes { get; private set; }
    public int Revision { get; set; }
    public string StartText => Started.ToString("dd/MM/yyyy HH:mm:ss");

    public string Inspector { get => inspector; set => Set(ref inspector, value); }
    public string DeliveryNumber { get => delivery; set => Set(ref delivery, value); }
    public string Material { get => material; set => Set(ref material, value); }
    public string SerialNumber { get => serial; set => Set(ref serial, value); }
    public string ReceivingPlant { get => receiving; set => Set(ref receiving, value); }
    public string MaintenancePlant { get => maintenance; set => Set(ref maintenance, value); }
    public string Sloc { get => sloc; set => Set(ref sloc, value); }
    public string Notes { get => notes; set => Set(ref notes, value); }
    public bool HasInput => new[] {delivery, serial, receiving, maintenance, sloc, notes}.Any(s => s.Length > 0);
    /// <summary>
    /// True when delivery or serial has text, or material is neither empty nor its default. For
    /// example, typing only notes leaves this false.
    /// </summary>
    public bool CanSaveDraft => new[] {delivery, serial}.Any(s => s.Length > 0) || material is not ("" or "4022.502.8");

    /// <summary>
    /// The JSON round trip gives the draft its own checklist object, so later edits to this
    /// inspection do not change a saved draft.
    /// </summary>
    public ToolkitDraft Draft() => new(
        SessionId,
        Inspector,
        Started,
        DeliveryNumber,
        Material,
        SerialNumber,
        ReceivingPlant,
        MaintenancePlant,
        Sloc,
        Notes,
        JsonSerializer.Deserialize<ToolkitChecklist>(JsonSerializer.Serialize(Checklist))!,
        Revision,
        PreviousMinutes,
        clock.GetLocalNow());

    /// <summary>
    /// Backing fields are assigned directly, bypassing Set, so no notifications fire and the
    /// restored checklist is not replaced by an empty one.
    /// </summary>
    public static ToolkitInspection Restore(ToolkitDraft draft, TimeProvider? clock = null) => new(clock)
    {
        SessionId = draft.SessionId, Started = draft.Started, inspector = draft.Inspector,
        delivery = draft.DeliveryNumber, material = draft.Material, serial = draft.SerialNumber,
        receiving = draft.ReceivingPlant, maintenance = draft.MaintenancePlant, sloc = draft.Sloc,
        notes = draft.Notes, Checklist = JsonSerializer.Deserialize<ToolkitChecklist>(JsonSerializer.Serialize(draft.Checklist))!,
        Revision = draft.Revision, PreviousMinutes = draft.PreviousMinutes
    };

    public static ToolkitInspection Resume(ToolkitDraft draft, TimeProvider? clock = null)
    {
        var result = Restore(draft, clock);
        // The draft's start, its capture time (or its start if none was recorded) and the prior
        // minutes go to InspectionTiming.Minutes; Started is then reset to now.
        result.PreviousMinutes = InspectionTiming.Minutes(draft.Started, draft.CapturedAt ?? draft.Started, draft.PreviousMinutes);
        result.Started = result.clock.GetLocalNow();
        return result;
    }

    /// <summary>
    /// This is a lazy iterator: it runs the checks only when enumerated and yields one message for
    /// each check that fails.
    /// </summary>
    public IEnumerable<string> Validate(ReferenceCatalog catalog, bool posting)
    {
        if (!ValidMaterial(Material)) yield return "Not a correct toolkit 12NC.";
        // int.TryParse also limits the length: 5000000000 starts with 5 but is above int.MaxValue,
        // so it fails. "-5" parses but fails the first-character test.
        if (!int.TryParse(DeliveryNumber, out _) || DeliveryNumber.Length == 0 || DeliveryNumber[0] is not ('5' or '8')) yield return "Delivery Number must be numeric and start with 5 or 8.";
        if (string.IsNullOrWhiteSpace(SerialNumber)) yield return "Serial Number is still empty!";
        if (!catalog.Plants.Contains(ReceivingPlant)) yield return "Receiving plant is not valid.";
        // When the catalog has no separate maintenance plant list, the receiving plant list is
        // used.
        if (!(catalog.MaintenancePlants ?? catalog.Plants).Contains(MaintenancePlant)) yield return "Maintenance plant is not valid.";
        if (posting)
        {
            if (!catalog.Inspectors.Contains(Inspector)) yield return "Inspector is not valid.";
            if (!catalog.Slocs.Contains(Sloc)) yield return "Sloc is not valid.";
        }
    }

    public static bool ValidMaterial(string material)
    {
        var p = material.Split('.');
        // "4022.502.80123" passes. The default "4022.502.8" fails because its third part "8" does
        // not start with "80" or "81".
        return p.Length == 3 && p[0] == "4022" && p[1] == "502" && (p[2].StartsWith("80") || p[2].StartsWith("81"));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Set(ref string field, string value, [CallerMemberName] string? name = null)
    {
        // Null becomes empty, so the length checks in HasInput and CanSaveDraft never see null.
        value ??= "";
        if (field == value) return;
        field = value;
        // Changing an identifying field discards the checklist answers before listeners are
        // notified; Inspector, Sloc and Notes keep them.
        if (name is "Material" or "SerialNumber" or "DeliveryNumber" or "ReceivingPlant" or "MaintenancePlant")
            Checklist = new();
        PropertyChanged?.Invoke(this, new(name));
    }
}
