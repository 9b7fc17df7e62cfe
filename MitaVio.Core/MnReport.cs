/*
 * Models an MN inspection report as a fixed list of category sections. Each section holds
 * slot-indexed photos and free notes, plus chosen Other Issues options or, for two categories,
 * quantity and part-number rows. Serialize normalizes photo slots, builds a JSON node and rewrites
 * media paths under PortableMediaPaths.Root into a portable form; Deserialize reverses that,
 * renames the stored "TUV Reject" option and turns old structured notes into rows. The issue text
 * joins every section summary under a header line and appends the earlier hand-written text, while
 * GeneratedIssue lets a later manual edit be detected and kept. PortableMediaPaths.Root is static
 * state shared by every report, so it must be set before reading a report holding portable paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MitaVio.Core;

public sealed class MnReport
{
    /// <summary>
    /// The order here is the order of Sections in a new report and of the headings BuildText
    /// writes.
    /// </summary>
    public static readonly string[] CategoryNames =
    [
        "TRP", "Tool Photos", "Labels (SA/TA/Tool)", "Tool Damaged", "Missing Components", "Packaging Damaged", "Extra Components", "Other Issues"
    ];
    /// <summary>
    /// The order here is the order in which chosen options appear in the Other Issues summary, and
    /// Validate rejects any option not in this list.
    /// </summary>
    public static readonly string[] OtherIssueNames =
    [
        "Out of Scope", "CERT/CAL Reject", "Technical defect", "Wrong tool in the box", "Tool needs to be re-worked"
    ];

    public string InspectionType { get; set; } = "";
    public string TrpAvailable { get; set; } = "";
    public string Issue { get; set; } = "";
    public string BaseIssue { get; set; } = "";
    public string GeneratedIssue { get; set; } = "";
    public string SavedAttachmentFingerprint { get; set; } = "";
    public string SavedAttachmentPath { get; set; } = "";
    public string LocalAttachmentPath { get; set; } = "";
    public string UserReportStem { get; set; } = "";
    public string ArchiveFingerprint { get; set; } = "";
    public string AttachmentPrintFingerprint { get; set; } = "";
    public string SapPrintFingerprint { get; set; } = "";
    public SapSaveReceipt? SapReceipt { get; set; }
    public List<MnReferencePart> ReferenceParts { get; set; } = [];
    /// <summary>
    /// A new report starts with one empty section per category; a deserialized report keeps the
    /// stored list.
    /// </summary>
    public List<MnSection> Sections { get; set; } = CategoryNames.Select(n => new MnSection { Name = n }).ToList();

    /// <summary>True when Other Issues has Out of Scope or CERT/CAL Reject and no other category besides TRP has content.</summary>
    public bool SkipAttachment => Sections.Any(s => s.Name == "Other Issues" && s.OtherIssueTypes.Any(t => t is "Out of Scope" or "CERT/CAL Reject"))
        && !Sections.Any(s => s.Name is not ("TRP" or "Other Issues") && (s.Photos.Count > 0 || !string.IsNullOrWhiteSpace(s.Summary)));
    /// <summary>
    /// Both fields must hold one of the listed values; an empty string in either blocks editing.
    /// </summary>
    public bool CanEdit => InspectionType is "Inbound" or "Return" or "Stock" && TrpAvailable is "Yes" or "No";
    public bool CanProceed => CanEdit && Sections.Any(s => s.Selected);

    public void SyncCategories()
    {
        // Selection is recomputed from content only; Other Issues with just a chosen option counts
        // as content because its Summary lists the options.
        foreach (var section in Sections)
            section.Selected = section.Photos.Count > 0 || !string.IsNullOrWhiteSpace(section.Summary);
    }

    public string Serialize()
    {
        // Normalizing first mutates this report but guarantees the stored slots are unique and
        // non-negative.
        foreach (var section in Sections) section.NormalizeSlots();
        // Serializing to a node rather than text lets the media paths be rewritten before the
        // final string is produced.
        var node = JsonSerializer.SerializeToNode(this)!.AsObject();
        PortableMediaPaths.Transform(node, reading: false);
        return node.ToJsonString();
    }
    public static MnReport Deserialize(string value)
    {
        // Null or empty input yields a blank report with all eight default sections.
        if (string.IsNullOrEmpty(value)) return new();
        var node = JsonNode.Parse(value)?.AsObject() ?? throw new InvalidOperationException("MN report could not be read.");
        // Paths are restored before binding, so this throws InvalidDataException when the text
        // holds portable paths and Root is unset.
        PortableMediaPaths.Transform(node, reading: true);
        var report = JsonSerializer.Deserialize<MnReport>(node) ?? throw new InvalidOperationException("MN report could not be read.");
        foreach (var section in report.Sections)
        {
            // Older reports stored TUV Reject; show it as CERT/CAL Reject.
            section.OtherIssueTypes = section.OtherIssueTypes.Select(t => t == "TUV Reject" ? "CERT/CAL Reject" : t).Distinct().ToList();
            section.ImportLegacySummary();
        }
        return report;
    }
    /// <summary>
    /// The round trip gives new section and photo instances with the same Ids, so photos of the
    /// clone cannot be passed to MovePhoto on the original.
    /// </summary>
    public MnReport Clone() => Deserialize(Serialize());
    /// <summary>
    /// Moving into an occupied slot swaps: a TRP photo at slot 3 moved to Tool Photos slot 0, where
    /// photo X sits, leaves X in TRP at slot 3. Single throws unless the photo is in exactly one
    /// section.
    /// </summary>
    public void MovePhoto(MnPhoto photo, MnSection destination, int slot)
    {
        if (!Sections.Contains(destination) || slot < 0) throw new ArgumentException("Invalid photo destination.");
        var source = Sections.Single(s => s.Photos.Contains(photo));
        if (source == destination) { source.MovePhoto(photo, slot); return; }
        // Both sides are normalized so the vacated slot is valid and the destination lookup finds
        // at most one occupant.
        source.NormalizeSlots(); destination.NormalizeSlots();
        var old = photo.Slot;
        var replaced = destination.Photos.FirstOrDefault(p => p.Slot == slot);
        source.Photos.Remove(photo);
        if (replaced is not null) { destination.Photos.Remove(replaced); replaced.Slot = old; source.Photos.Add(replaced); }
        photo.Slot = slot; destination.Photos.Add(photo);
    }
    /// <summary>
    /// Messages are produced lazily; the Other Issues message repeats once for each section holding
    /// an invalid or misplaced option.
    /// </summary>
    public IEnumerable<string> Validate(bool requireContent = true)
    {
        if (!CanEdit) { yield return "Choose Inspection Type and TRP Available first."; }
        else if (requireContent && !Sections.Any(s => s.Selected)) yield return "Add a photo or section details in Edit MN first.";
        foreach (var section in Sections)
        if (section.OtherIssueTypes.Any(t => section.Name != "Other Issues" || !OtherIssueNames.Contains(t))) yield return "Choose a valid Other Issues option.";
        foreach (var section in Sections.Where(s => s.Structured))
            foreach (var row in section.Rows) if (row.Problem is { Length: > 0 } problem) yield return $"{section.Name}: {problem}";
    }
    public bool PrepareSaveText(string author, DateTime date, bool isNew, bool alreadySaved)
    {
        // Once saved, the text is left untouched and false means nothing changed.
        if (alreadySaved) return false;
        var previous = Issue;
        UpdateIssue(author, date, isNew);
        return Issue != previous;
    }
    public void UpdateIssue(string author, DateTime date, bool isNew = false)
    {
        // A differing Issue means the user edited the text since the last generation, so the edit
        // becomes the new base; otherwise the old base is reused and regenerating never nests
        // earlier generated text.
        if (Issue != GeneratedIssue) BaseIssue = Issue;
        // With no summary anywhere, Issue falls back to the hand-written base alone.
        Issue = Sections.Any(s => s.Summary.Length > 0) ? BuildText(BaseIssue, author, date, isNew) : BaseIssue;
        GeneratedIssue = Issue;
    }
    public string BuildText(string previous, string author, DateTime date, bool isNew)
    {
        // The author must be a single non-blank line because it is written into the header line.
        if (string.IsNullOrWhiteSpace(author) || author.Contains('\r') || author.Contains('\n')) throw new InvalidOperationException("Windows account display name is unavailable.");
        var text = (isNew ? "Created by " : "Updated by ") + author.Trim() + " " + date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        foreach (var section in Sections.Where(s => s.Summary.Length > 0))
        {
            var title = section.Name.ToUpperInvariant() + ":";
            // Each heading is underlined with as many dashes as it has characters, so "TRP:" gets
            // four.
            text += "\r\n\r\n" + title + "\r\n" + new string('-', title.Length) + "\r\n" + section.OutputSummary;
        }
        if (previous.Length > 0)
        {
            const string heading = "EXISTING NOTES BEFORE UPDATE:";
            // The earlier text always goes last, under its own underlined heading.
            text += "\r\n\r\n" + heading + "\r\n" + new string('-', heading.Length) + "\r\n" + previous;
        }
        return text;
    }
}

public sealed class MnSection
{
    public string Name { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Selected { get; set; }
    /// <summary>
    /// Kept out of JSON directly; StoredOtherIssueTypes writes it under the same name and omits it
    /// when empty.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<string> OtherIssueTypes { get; set; } = [];
    [System.Text.Json.Serialization.JsonPropertyName("OtherIssueTypes")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? StoredOtherIssueTypes { get => OtherIssueTypes.Count == 0 ? null : OtherIssueTypes; set => OtherIssueTypes = value ?? []; }
    public ObservableCollection<MnPhoto> Photos { get; set; } = new();
    public int PhotoRows { get; set; } = 1;
    /// <summary>Number of two-slot photo rows. Photos remain sparse: 0, 1, 4, 5 is valid and leaves 2 and 3 empty.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int PhotoRowCount => Math.Max(Math.Max(1, PhotoRows), Photos.Count == 0 ? 1 : Photos.Max(p => p.Slot) / 2 + 1);
    /// <summary>
    /// Returns the index of the new row: with 3 rows it returns 3 and sets PhotoRows to 4.
    /// </summary>
    public int AddPhotoRow() { NormalizeSlots(); var row = PhotoRowCount; PhotoRows = row + 1; return row; }
    public void RemovePhotoRow(int row)
    {
        NormalizeSlots();
        if (row < 0 || row >= PhotoRowCount) throw new ArgumentOutOfRangeException(nameof(row));
        int count = PhotoRowCount;
        // Photos in the removed row are dropped and later photos shift back two slots, keeping
        // their left or right side.
        foreach (var photo in Photos.Where(p => p.Slot / 2 == row).ToArray()) Photos.Remove(photo);
        foreach (var photo in Photos.Where(p => p.Slot / 2 > row)) photo.Slot -= 2;
        // The count is taken before removal, and at least one row always remains.
        PhotoRows = Math.Max(1, count - 1);
    }
    public void NormalizeSlots()
    {
        var used = new HashSet<int>();
        foreach (var photo in Photos)
        {
            // The first photo holding a slot keeps it; a negative or repeated slot moves to the
            // lowest slot no photo uses, e.g. slots -1 and 0 become 1 and 0.
            if (photo.Slot < 0 || !used.Add(photo.Slot)) { int slot = 0; while (Photos.Any(p => p.Slot == slot)) slot++; photo.Slot = slot; used.Add(slot); }
        }
        // Raises PhotoRows to cover the highest occupied slot.
        PhotoRows = PhotoRowCount;
    }
    /// <summary>
    /// A new photo takes the lowest free slot, filling gaps before growing rows.
    /// </summary>
    public void AddPhoto(MnPhoto photo) { NormalizeSlots(); photo.Slot = 0; while (Photos.Any(p => p.Slot == photo.Slot)) photo.Slot++; Photos.Add(photo); }
    public void MovePhoto(MnPhoto photo, int slot)
    {
        NormalizeSlots();
        if (!Photos.Contains(photo) || slot < 0) throw new ArgumentException("Invalid photo destination.");
        var replaced = Photos.FirstOrDefault(p => p.Slot == slot);
        // Within one section the occupant of the target slot swaps into the moved photo's old
        // slot.
        if (replaced is not null) replaced.Slot = photo.Slot;
        photo.Slot = slot;
    }
    /// <summary>
    /// Tool Damaged, Packaging Damaged and any unlisted name fall to the default pair; Missing
    /// Components shows Reference on both sides.
    /// </summary>
    public string SlotTitle(bool right) => (right ? "RIGHT: " : "LEFT: ") + (Name switch
    {
        "TRP" => "TRP Page",
        "Tool Photos" => "Tool Photo",
        "Labels (SA/TA/Tool)" => "Label Photo",
        "Extra Components" or "Other Issues" => "Actual Issue (NOK)",
        "Missing Components" => "Reference (OK)",
        _ => right ? "Actual Issue (NOK)" : "Reference (OK)"
    });
    public bool Structured => Name is "Missing Components" or "Packaging Damaged";
    public ObservableCollection<MnSummaryRow> Rows { get; set; } = new();
    /// <summary>Categories with no table may still have text and photos. Missing Components and
    /// Packaging Damaged stay structured.</summary>
    public void ImportLegacySummary()
    {
        // Only structured sections import, and clearing Notes afterwards makes the import run
        // once.
        if (!Structured || Notes.Length == 0) return;
        var rows = new List<MnSummaryRow>();
        foreach (var line in Notes.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Where(l => l.Length > 0))
        {
            // A line such as "2x - 1234 - bolt" gives quantity 2, part 1234 and description bolt;
            // the limit of 3 keeps further " - " inside the description.
            var p = line.Split(" - ", 3);
            if (p.Length < 2 || !p[0].EndsWith('x') || !decimal.TryParse(p[0][..^1], out var quantity))
            {
                // One line that does not parse discards the parsed rows and keeps the whole notes
                // as a single legacy row, which Problem then accepts unchanged.
                rows.Clear();
                rows.Add(new MnSummaryRow { Description = Notes, LegacyDescription = Notes });
                break;
            }
            rows.Add(new MnSummaryRow { Quantity = quantity.ToString(CultureInfo.CurrentCulture), PartNumber = p[1], Description = p.Length == 3 ? p[2] : "" });
        }
        foreach (var row in rows) Rows.Add(row);
        Notes = "";
    }
    public string Summary
    {
        get
        {
            // Other Issues lists its chosen options in OtherIssueNames order followed by any
            // notes; other unstructured sections return their notes.
            if (!Structured) return Name == "Other Issues" ? string.Join("\r\n", MnReport.OtherIssueNames.Where(OtherIssueTypes.Contains).Concat(string.IsNullOrWhiteSpace(Notes) ? [] : [Notes])) : Notes;
            // Notes come first, then each non-empty row; a row with neither quantity nor part
            // prints its description as-is, others print "Qx - part - description" with line
            // breaks turned into spaces.
            return string.Join("\r\n", new[] { Notes }.Where(n => n.Length > 0)
            .Concat(Rows.Where(r => !r.Empty).Select(r => r.Quantity.Length == 0 && r.PartNumber.Length == 0 ? r.Description :
                r.Quantity + "x - " + r.PartNumber + (string.IsNullOrWhiteSpace(r.Description) ? "" : " - " + r.Description.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ')))));
        }
    }
    /// <summary>
    /// The column header is added once and skipped when the summary already begins with it.
    /// </summary>
    public string OutputSummary => Structured && Summary.Length > 0 && !Summary.StartsWith("Qty - 12NC - Description", StringComparison.Ordinal)
        ? "Qty - 12NC - Description\r\n" + Summary : Summary;
}

public sealed class MnSummaryRow
{
    public string Quantity { get; set; } = "";
    public string PartNumber { get; set; } = "";
    public string Description { get; set; } = "";
    public string? LegacyDescription { get; set; }
    public bool Empty => string.IsNullOrWhiteSpace(Quantity + PartNumber + Description);
    /// <summary>
    /// Empty rows and untouched legacy rows pass; otherwise quantity and part are needed and
    /// quantity must be a positive whole number, so "0" and "2.5" fail while "2.0" passes.
    /// </summary>
    public string Problem => Empty || LegacyDescription is not null && Quantity.Length == 0 && PartNumber.Length == 0 && Description == LegacyDescription ? "" :
        !string.IsNullOrWhiteSpace(Quantity) && !string.IsNullOrWhiteSpace(PartNumber)
            ? decimal.TryParse(Quantity, out var quantity) && quantity > 0 && quantity == decimal.Truncate(quantity) ? "" : "Quantity must be a positive whole number."
            : "Enter Quantity and 12NC for this row before saving changes. Text is optional.";
}

public sealed class MnPhoto
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Path { get; set; } = "";
    public string OriginalPath { get; set; } = "";
    public string AnnotationJson { get; set; } = "";
    /// <summary>
    /// -1 means unplaced; AddPhoto or NormalizeSlots assign a real slot.
    /// </summary>
    public int Slot { get; set; } = -1;
}

    public static class MnReportFolder
    {
        public static string PathFor(string oneDrive, string displayName, DateTime date)
        {
            // "Last, First Middle" becomes "First Middle" before the first word is taken.
            var name = displayName.Trim().Replace('\t', ' ');
            if (name.Contains(',')) name = name[(name.IndexOf(',') + 1)..].Trim();
            string first = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            // Names with characters Windows forbids in folder names, or a trailing dot, are
            // refused.
            if (first.Length == 0 || first.IndexOfAny("\\/:*?\"<>|\r\n".ToCharArray()) >= 0 || first.EndsWith('.'))
                throw new InvalidOperationException("Windows display name cannot be used for the report folder.");
            // Gives OneDrive\Documents\MN made by First\ISO year\two-digit ISO week, so week 1 is
            // "01" and the ISO year can differ from the calendar year near New Year.
            return Path.Combine(oneDrive, "Documents", "MN made by " + first, ISOWeek.GetYear(date).ToString(CultureInfo.InvariantCulture), ISOWeek.GetWeekOfYear(date).ToString("00", CultureInfo.InvariantCulture));
        }
    }

/// <summary>Keeps MN media portable. When the data root is known, absolute paths are rewritten as
/// "portable-media:/relative/path", then converted back to a full Local path on this computer.</summary>
public static class PortableMediaPaths
{
    private const string Prefix = "portable-media:/";
    private static string? root;

    /// <summary>Portable application root. Pass null when no portable root is available.</summary>
    public static string? Root
    {
        get => root;
        // A blank value clears the root; others are stored as full paths so prefix checks compare
        // like with like.
        set => root = string.IsNullOrWhiteSpace(value) ? null : Path.GetFullPath(value);
    }

    internal static void Transform(System.Text.Json.Nodes.JsonObject report, bool reading)
    {
        // Read once so a single transform uses one root throughout.
        string? currentRoot = root;
        // Only the saved attachment path and each photo's Path and OriginalPath are rewritten.
        Replace(report, nameof(MnReport.SavedAttachmentPath), reading, currentRoot);
        if (report["Sections"] is System.Text.Json.Nodes.JsonArray sections)
            foreach (var section in sections.OfType<System.Text.Json.Nodes.JsonObject>())
                if (section["Photos"] is System.Text.Json.Nodes.JsonArray photos)
                    foreach (var photo in photos.OfType<System.Text.Json.Nodes.JsonObject>())
                    {
                        Replace(photo, nameof(MnPhoto.Path), reading, currentRoot);
                        Replace(photo, nameof(MnPhoto.OriginalPath), reading, currentRoot);
                    }
    }
    private static bool Inside(string directory, string path)
    {
        // The trailing separator keeps C:\data2 from counting as inside C:\data; the comparison
        // ignores case and the root itself is not inside.
        return path.StartsWith(Path.TrimEndingDirectorySeparator(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
    private static void Replace(System.Text.Json.Nodes.JsonObject owner, string property, bool reading, string? currentRoot)
    {
        // Missing or non-string values are left as they are.
        if (owner[property] is not System.Text.Json.Nodes.JsonValue value || !value.TryGetValue<string>(out var path)) return;
        if (reading && path.StartsWith(Prefix, StringComparison.Ordinal))
        {
            if (currentRoot is null) throw new InvalidDataException("This MN contains portable media. Open it from its Local portable application folder.");
            var relative = path[Prefix.Length..];
            // Empty relatives, drive colons, "." or ".." parts and empty segments from doubled or
            // trailing slashes are refused.
            if (relative.Length == 0 || relative.Contains(':') || relative.Split(['/', '\\']).Any(p => p is ".." or "." or ""))
                throw new InvalidDataException("The portable MN media path is invalid.");
            var full = Path.GetFullPath(Path.Combine(currentRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            // Checked again after resolving, so the result must still lie under the root.
            if (!Inside(currentRoot, full)) throw new InvalidDataException("The portable MN media path leaves its data folder.");
            owner[property] = full;
        }
        else if (!reading && currentRoot is not null && Path.IsPathFullyQualified(path))
        {
            var full = Path.GetFullPath(path);
            if (Inside(currentRoot, full))
                owner[property] = Prefix + Path.GetRelativePath(currentRoot, full).Replace('\\', '/');
        }
    }
}
public sealed record MnReferencePart(string PartNumber, string Description, int Page, string Source, string Method, string Review);
