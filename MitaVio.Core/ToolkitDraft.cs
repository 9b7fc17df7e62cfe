/*
 * Value record holding an inspection's fields and checklist, built by ToolkitInspection.Draft and
 * read back by Restore and Resume.
 */
namespace MitaVio.Core;

public sealed record ToolkitDraft(
    Guid SessionId,
    string Inspector,
    DateTimeOffset Started,
    string DeliveryNumber,
    string Material,
    string SerialNumber,
    string ReceivingPlant,
    string MaintenancePlant,
    string Sloc,
    string Notes,
    ToolkitChecklist Checklist,
    int Revision = 0,
    int PreviousMinutes = 0,
    DateTimeOffset? CapturedAt = null);
