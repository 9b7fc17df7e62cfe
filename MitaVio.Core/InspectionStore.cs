/*
 * Declares the storage operations inspections rely on, with default members built on them, and
 * keeps local recovery copies of drafts as one JSON file per session id. Saving writes a temporary
 * file first and then moves it over the target, so a failed serialization leaves any previous copy
 * untouched.
 */
using System.Text.Json;

namespace MitaVio.Core;
public interface IInspectionStore
{
    ReferenceCatalog ReadCatalog();
    int Post(InspectionDraft draft, string snapshot);
    int SaveDraft(InspectionDraft draft);
    IReadOnlyList<InspectionDraft> LoadDrafts();
    IReadOnlyList<InspectionRecord> History(string workspace);
    string? SpecialSloc(string delivery, string plant);
    /// <summary>
    /// A delivery counts as special when either plant NL10 or NL05 has a special sloc for it.
    /// </summary>
    public bool IsSpecialDelivery(string delivery) => SpecialSloc(delivery, "NL10") is not null || SpecialSloc(delivery, "NL05") is not null;
    /// <summary>
    /// Implementations that do not override this report no default sloc.
    /// </summary>
    public string? DefaultSloc(string material, string plant) => null;
    /// <summary>
    /// This overload always reads the Field service returns history.
    /// </summary>
    public IReadOnlyList<string> DeliveryInspectors(string delivery, string currentInspector) => FrtEntryNotices.OtherInspectors(History("Field service returns"), delivery, currentInspector);
    public IReadOnlyList<string> DeliveryInspectors(string workspace, string delivery, string currentInspector) => FrtEntryNotices.OtherInspectors(History(workspace), delivery, currentInspector);
}
public sealed class InspectionRecoveryStore(string folder)
{
    string File(Guid id) => Path.Combine(folder, $"{id:N}.json");
    public void Save(InspectionDraft draft)
    {
        Directory.CreateDirectory(folder);
        var path = File(draft.SessionId);
        // A unique temporary name opened with CreateNew keeps concurrent saves from sharing a
        // file, and the data is flushed to disk before the overwrite.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, draft);
                stream.Flush(true);
            }
            // After a successful move the temporary file no longer exists, so the cleanup below
            // only removes leftovers from a failed write.
            System.IO.File.Move(temporary, path, true);
        }
        finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
    }
    public InspectionDraft? Load(Guid id) => System.IO.File.Exists(File(id)) ? JsonSerializer.Deserialize<InspectionDraft>(System.IO.File.ReadAllText(File(id))) : null;
    /// <summary>
    /// A copy that deserializes to null aborts the whole listing; drafts come back with the newest
    /// capture first.
    /// </summary>
    public IReadOnlyList<InspectionDraft> LoadAll() => Directory.Exists(folder)
        ? Directory.EnumerateFiles(folder, "*.json").Select(path => JsonSerializer.Deserialize<InspectionDraft>(System.IO.File.ReadAllText(path)) ?? throw new InvalidOperationException("A local recovery copy could not be read.")).OrderByDescending(d => d.CapturedAt).ToArray()
        : [];
    /// <summary>
    /// Removing a copy that does not exist does nothing.
    /// </summary>
    public void Remove(Guid id) { var path = File(id); if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
}
