/*
 * Declares two immutable positional records for inspection data: one keyed by a Guid session with
 * offset-aware times and an answer list, the other keyed by an integer id with plain DateTime
 * start and end times and a single snapshot string.
 */
using System;
using System.Collections.Generic;

namespace MitaVio.Core;

/// <summary>
/// Every parameter after Result has a default, so callers may omit them: Revision and
/// PreviousMinutes start at zero, DraftKind at "Draft", and the nullable ones at null.
/// </summary>
public sealed record InspectionDraft(
    Guid SessionId,
    string Workspace,
    string Inspector,
    DateTimeOffset Started,
    string DeliveryNumber,
    string Material,
    string SerialNumber,
    string Plant,
    string Sloc,
    string Notes,
    IReadOnlyList<AnswerStep> Answers,
    ChecklistResult Result,
    int Revision = 0,
    string MnJson = "",
    string? SpecialSloc = null,
    string VendorSnapshot = "",
    SapFrtData? Sap = null,
    int PreviousMinutes = 0,
    DateTimeOffset? CapturedAt = null,
    string WorkflowTag = "",
    string DraftKind = "Draft",
    string? DefaultSloc = null,
    ManualReticleAnswers? ManualReticle = null);

/// <summary>
/// Ended and Minutes are nullable, so a record can exist without an end time or a duration.
/// MaintenancePlant is the only parameter with a default, an empty string.
/// </summary>
public sealed record InspectionRecord(
    int Id,
    string Workspace,
    string Inspector,
    DateTime Started,
    DateTime? Ended,
    string DeliveryNumber,
    string Material,
    string SerialNumber,
    string Plant,
    string Sloc,
    string Notes,
    string Snapshot,
    string Tag,
    int? Minutes,
    string MaintenancePlant = "");
