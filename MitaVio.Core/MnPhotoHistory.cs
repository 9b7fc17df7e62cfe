/*
 * Records an MnReport's photo layouts as JSON snapshots on bounded undo and redo stacks. Remember
 * saves the state before a change and clears redo. Restore moves the current state to the opposite
 * stack, then reapplies the popped snapshot.
 */
using System.Text.Json;

namespace MitaVio.Core;

/// Reversible capture for photo placement. A committed move is one undoable event.
public sealed class MnPhotoHistory
{
    readonly List<Snapshot> undo = [];
    readonly List<Snapshot> redo = [];
    public bool CanUndo => undo.Count > 0;
    public bool CanRedo => redo.Count > 0;

    static Snapshot Capture(MnReport report, Selection selection)
    {
        foreach (var section in report.Sections) section.NormalizeSlots();
        return new(JsonSerializer.Serialize(report.Sections.Select(section =>
            new SectionState(section.Name, section.PhotoRowCount, [.. section.Photos]))), selection);
    }

    public void Remember(MnReport report, string section, int slot)
    {
        undo.Add(Capture(report, new(section, slot)));
        // Undo holds at most 30 steps, and the oldest is dropped first.
        if (undo.Count > 30) undo.RemoveAt(0);
        redo.Clear();
    }

    public Selection? Restore(MnReport report, string section, int slot, bool forward = false)
    {
        var from = forward ? redo : undo;
        var to = forward ? undo : redo;
        if (from.Count == 0) return null;
        var snapshot = from[^1];
        var entries = JsonSerializer.Deserialize<List<SectionState>>(snapshot.Photos)!;
        // The current state is captured with the caller's selection before the snapshot is
        // applied, so the reverse call can return here.
        to.Add(Capture(report, new(section, slot)));
        from.RemoveAt(from.Count - 1);
        foreach (var entry in entries)
        {
            // Single throws if a saved section name is absent or duplicated.
            var target = report.Sections.Single(s => s.Name == entry.Name);
            target.Photos.Clear();
            foreach (var photo in entry.Photos) target.Photos.Add(photo);
            target.PhotoRows = entry.Rows;
        }
        // Returns the selection saved with the snapshot, not the one passed in.
        return snapshot.Selection;
    }

    sealed record SectionState(string Name, int Rows, List<MnPhoto> Photos);
    sealed record Snapshot(string Photos, Selection Selection);
    public sealed record Selection(string Section, int Slot);
}
